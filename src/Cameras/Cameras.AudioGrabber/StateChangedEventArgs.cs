/*
 * Carries the State a grabber has moved into. The value is fixed when the object is constructed
 * and cannot be changed afterwards.
 */
using System;
using Cameras.AudioGrabber.States;

namespace Cameras.AudioGrabber
{
    public sealed class StateChangedEventArgs : EventArgs
    {
        private readonly State _newState;

        public State NewState
        {
            get
            {
                return _newState;
            }
        }

        public StateChangedEventArgs(State newState)
        {
            _newState = newState;
        }
    }
}
