/*
 * Copies an editor's selected proxies, as clones, to a shared clipboard and pastes them into a
 * different editor.
 */
using System.Collections.Generic;
using MyGeometry;
namespace melreBex
{
    public class i3ObjectSwitcher
    {
        private ImageManipulator copyfrom;
        public List<PolyProxy> clipborad;

        public i3ObjectSwitcher()
        {
        }

        public void CopyFrom(ImageManipulator imgeditor)
        {
            var tmp = new List<PolyProxy>();
            foreach(var proxy in imgeditor.selectedproxies) {
                tmp.Add(proxy.Clone() as PolyProxy);
            }        
            clipborad = tmp;
            copyfrom = imgeditor;
        }

        public void PasteTo(ImageManipulator imgeditor, Vector2d mousepos)
        {
            // Pasting into the editor last copied from does nothing.
            if(imgeditor != copyfrom)
            {
                // Each paste gets clones of its own, so a second paste leaves the first where it is.
                imgeditor.Paste(clipborad == null ? null : clipborad.ConvertAll(p => p.Clone() as PolyProxy), mousepos);
            }
        }
    }
}
