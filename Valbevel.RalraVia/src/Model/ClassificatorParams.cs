namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// The project parameter that holds the classifier code, as kept in the project settings.
    /// </summary>
    public struct ClassificatorParams
    {
        public string ParameterName { get; set; }

        public string ParameterGuid { get; set; }
    }
}
