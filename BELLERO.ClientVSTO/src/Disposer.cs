/*
 * Wraps a callback in a Component so disposing it runs the callback with the disposing flag.
 */
using System;
using System.ComponentModel;

namespace BELLERO.ClientVSTO
{
    class Disposer : System.ComponentModel.Component
    {
        System.Action<bool> dispose_;
        internal Disposer(System.Action<bool> disposeCallback)
            : base()
        {
            dispose_ = disposeCallback;
        }
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // Runs only after the base Component disposal has finished.
            dispose_(disposing);
        }
    }
}
