using System;

namespace Valbevel.Common5d.Infrastructure.Database5d
{
    /// <summary>
    /// One stored exchange of a document, as listed for choosing; its XML is read by Id.
    /// </summary>
    public class Exchange5d
    {
        public int Id { get; set; }
        public string EstimateNo { get; set; }
        public string Description { get; set; }
        public DateTime Created { get; set; }
    }
}
