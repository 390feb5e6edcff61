/*
 * Plain data holder pairing a name with a support flag stored as text.
 */
namespace MiraLor.Settings.UWP
{
    public class Feature
    {
        public string Name { get; set; }
        public string IsSupported { get; set; }
    }
}
