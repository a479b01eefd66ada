/*
 * Holds two user toggles; dominant lines start on, debug display off.
 */
namespace melreBex
{
    public class Options
    {
        public Options()
        {
            UseDominantLines = true;
        }

        public bool UseDominantLines
        {
            get;
            set;
        }

        public bool DebugShow
        {
            get;
            set;
        }
    }
}
