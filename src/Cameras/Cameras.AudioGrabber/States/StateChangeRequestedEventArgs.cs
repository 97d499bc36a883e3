/*
 * Carries the already-built State that a state wants its owner to switch to. The owner installs
 * that object as it is.
 */
using System;

namespace Cameras.AudioGrabber.States
{
    public sealed class StateChangeRequestedEventArgs : EventArgs
    {
        private readonly State _newState;

        public State NewState
        {
            get { return _newState; }
        }

        public StateChangeRequestedEventArgs(State newState)
        {
            _newState = newState;
        }
    }
}
