namespace Valbevel.Common
{
    /// <summary>
    /// Type names of exchange parameters whose values are not measured.
    /// </summary>
    public static class UnitTypeNames
    {
        public const string Text = "Text";
    }
}
