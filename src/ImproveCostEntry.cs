using System . Reflection ;
using System . Runtime . CompilerServices ;
using QuanoTia . Core ;
using TMPro ;
using UnityEngine ;

namespace QuanoTia . UI ;

/// <summary>
/// One item paired with a count.
/// </summary>
public sealed class ImproveCostEntry
{
    public ItemDrop Item;
    public int Amount;
}
