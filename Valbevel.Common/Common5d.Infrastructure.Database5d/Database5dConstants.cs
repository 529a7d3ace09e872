namespace Valbevel.Common5d.Infrastructure.Database5d
{
    public static class Database5dConstants
    {
        /// <summary>
        /// The name of the 5D database on the server, in lower case so that PostgreSQL needs no quoting.
        /// </summary>
        public const string Database5dName = "smeta5d";
    }
}
