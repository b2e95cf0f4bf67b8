/*
 * Remembers the last selection, quality, rarity and clock seen per instance, and tells a UI
 * element whether it should redraw.
 */
namespace QuanoTia.Core
{
    /// <summary>Rate-limits stable icon/text refreshes while immediately accepting a new selection or item state.</summary>
    internal sealed class TimedUiRefreshGate
    {
        private object _selection;
        private int _quality;
        private int _rarity;
        private float _next;
        private float _lastClock;
        private bool _valid;

        internal bool ShouldRefresh(object selection, int quality, int rarity, float now)
        {
            // The first call, a different selection object, quality or rarity, or a clock that
            // went backwards refreshes at once. Otherwise it refreshes at most every 0.1 s: true
            // at 5.00, false at 5.05, true at 5.12.
            bool switched = !_valid || !ReferenceEquals(_selection, selection) || quality != _quality || rarity != _rarity || now < _lastClock;
            _lastClock = now;
            if (!switched && now < _next) return false;
            _valid = true;
            _selection = selection;
            _quality = quality;
            _rarity = rarity;
            _next = now + 0.1f;
            return true;
        }
    }
}
