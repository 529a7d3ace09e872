namespace Valbevel.RalraVia
{
    /// <summary>
    /// The product's constants.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The product's user-facing name, the caption of its messages.
        /// </summary>
        public const string ProductName = "Гектор: 5D Смета";

        /// <summary>
        /// The key this program opens the 5D database with.
        /// </summary>
        public const string ContextKey = "Valbevel.RalraVia";
    }
}
