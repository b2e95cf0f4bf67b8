/*
 * Plain data pair: an ItemDrop reference and an integer amount.
 */
namespace QuanoTia.UI;

public sealed class ImproveCostEntry
{
    public ItemDrop Item;
    public int Amount;
}
