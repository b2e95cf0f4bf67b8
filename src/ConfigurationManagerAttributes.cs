/*
 * Carries optional display settings for one BepInEx configuration entry; each field starts as
 * null, which leaves that setting unset until code assigns it.
 */
namespace QuanoTia;

#nullable enable
using System;

sealed class ConfigurationManagerAttributes
{
    public int? Order = null;
    public bool? Browsable = null;
    public string? Category = null;
    public string? DispName = null;
    public bool? IsAdvanced = null;
    public bool? ReadOnly = null;
    public bool? HideDefaultButton = null;
    public bool? ShowRangeAsPercent = null;
    public object? DefaultValue = null;
    public Action<BepInEx.Configuration.ConfigEntryBase>? CustomDrawer = null;
}
