/*
 * Holds one truck record deserialized from the apiUrl JSON list, with property names matching its
 * keys. Only vehicle_id is read here, converted to an int for each download.
 */
using System;

namespace TelemeteryService
{
     class Trucks
    {
        public int id { get; set; }
        public string truck_name { get; set; }
        public string service { get; set; }
        public string division_id { get; set; }
        public string vehicle_id { get; set; }
        public string serial_number { get; set; }
        public string truck_number { get; set; }
        public string driver { get; set; }
        public string routes { get; set; }
        public DateTime createddate { get; set; }
        public int createdby { get; set; }
    }
}
