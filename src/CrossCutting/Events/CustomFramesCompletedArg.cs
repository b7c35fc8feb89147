/*
 * Event value holding a request Guid and the frames collected for it; both properties can still be
 * set publicly after construction.
 */
using System;
using System.Collections.Generic;

namespace LiveView.Logic.CrossCutting.Events
{
    public class CustomFramesCompletedArg
    {
        public Guid RequestId { get; set; }
        public IReadOnlyCollection<CustomFrame> Frames { get; set; }

        public CustomFramesCompletedArg(Guid requestId, IReadOnlyCollection<CustomFrame> frames)
        {
            RequestId = requestId;
            Frames = frames;
        }
    }
}
