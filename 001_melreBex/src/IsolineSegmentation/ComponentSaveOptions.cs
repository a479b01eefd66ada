/*
 * Holds a component's type and name for saving, starting as Meta and "Unknown".
 */
namespace IsolineSegmentation
{
    public class ComponentSaveOptions
    {
        public ComponentSaveOptions()
        {
            ComponentName = "Unknown";
            ComponentType = ComponentType.Meta;
        }

        public ComponentType ComponentType { get; set; }
        public string ComponentName { get; set; }
    }
}
