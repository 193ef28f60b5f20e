using System;

namespace CalveRel.Trainer
{
    /// <summary>
    /// Base of the HID devices; a derived device releases its handle in Dispose( bool ).
    /// </summary>
    public abstract class HIDDevice : IDisposable
    {
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool bDisposing )
        {
        }
    }
}
