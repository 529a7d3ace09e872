namespace Valbevel.RalraVia.Properties
{
    /// <summary>
    /// The default resources (Resources.resx): values a command's own resources leave out, read
    /// by Tools through a ResourceManager made for this type.
    /// </summary>
    internal class Resources
    {
    }
}
