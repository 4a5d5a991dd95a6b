/*
 * Event payload carrying changes in X and Y offset as two floats, stored exactly as given.
 */
using System;


namespace DRWPF.SydeRio
{
    public class EventArgs_noteOrMarkOffset : EventArgs
    {
        public float ChangeInXOffset, ChangeInYOffset;
        public EventArgs_noteOrMarkOffset(float changeInXOffset, float changeInYOffset)
        {
            ChangeInXOffset = changeInXOffset;
            ChangeInYOffset = changeInYOffset;
        }
    }
}
