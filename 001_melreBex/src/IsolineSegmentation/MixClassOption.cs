/*
 * Holds settings for mixing a source class into a target class, with defaults table, chair and 10.
 * The Category attributes group the properties under the given headings in a property grid.
 */
namespace IsolineSegmentation
{
    using System.ComponentModel;

    public class MixClassOption
    {
        public MixClassOption()
        {
            sourceClass = "table";
            targetClass = "chair";
            synthesisTargetNumber = 10;
            runonetime = false;
        }

        [Category("0. Calss Options")]
        public string sourceClass { get; set; }
        [Category("0. Calss Options")]
        public string targetClass { get; set; }
        [Category("1. Other Options")]
        public int synthesisTargetNumber { get; set; }
        [Category("1. Other Options")]
        public bool runonetime { get; set;}
    }
}
