/*
 * Joins the grabber's method, property and event interfaces with IDisposable into one contract.
 */
using System;

namespace Cameras.AudioGrabber
{
    public interface IAudioGrabber : IAudioGrabberMethods, IAudioGrabberProperties, IAudioGrabberEvents, IDisposable
    {
    }
}
