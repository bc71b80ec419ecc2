/*
 * Event payload pairing a finished component of any type with its download result; the constructor
 * fills both public fields.
 */
using System;

namespace lorriRo.Updating
{
    public class ComponentCompletionEventArgs<TComponent> : EventArgs
    {
        public TComponent Component;
        public lorriRo.Utils.DownloadResult Result;
        
        public ComponentCompletionEventArgs(TComponent component, lorriRo.Utils.DownloadResult result)
        {
            Component = component;
            Result = result;
        }
    }
}
