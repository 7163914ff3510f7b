/*
 * Plain data holder for a sales order's header fields, with the order date prefilled.
 */
using System;

namespace ObtaVex.ViewModels
{
    public class SalesOrderHeader
    {
        public int PartyId { get; set; }
        public int? SalesmanId { get; set; }
        /// <summary>
        /// Defaults to the local clock time at construction.
        /// </summary>
        public DateTime OrderDate { get; set; } = DateTime.Now;
        public string Transport { get; set; }
        public string Remarks { get; set; }
    }
}
