using System;

namespace SydeFen.Draleren
{
    /// <summary>
    /// Tells user check toggles from programmatic ones: inside a (nestable) bulk scope ItemCheck
    /// events are not processed; one programmatic toggle can be let through on purpose.
    /// </summary>
    internal sealed class ItemCheckGate
    {
        private int _bulkDepth;
        private bool _allowOnce;

        public IDisposable BeginBulk()
        {
            _bulkDepth++;
            return new Scope(this);
        }

        public bool CanProcessItemCheck() => _bulkDepth == 0;

        public void AllowOneProgrammaticToggle() => _allowOnce = true;

        public bool ConsumeAllowOnce()
        {
            bool allowed = _allowOnce;
            _allowOnce = false;
            return allowed;
        }

        private sealed class Scope : IDisposable
        {
            private ItemCheckGate _gate;
            public Scope(ItemCheckGate gate) { _gate = gate; }
            public void Dispose()
            {
                if (_gate != null && _gate._bulkDepth > 0) _gate._bulkDepth--;
                _gate = null;
            }
        }
    }
}
