using CsvHelper.Configuration;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Columns of a facility's room CSV (POST api/hl7/facility/import/{id}), by header name, as the template
    /// (GET api/hl7/facility/template) writes them: Bed, PhoneNumber, RoomNumber. FacilityCode and Hospital
    /// come from the facility, not from the file.
    /// </summary>
    public sealed class HL7RoomCSVClassMap : ClassMap<HL7Room>
    {
        public HL7RoomCSVClassMap()
        {
            // Giving two names lets either header bind. A column titled with one leading space, as
            // after ", " separators, still maps.
            Map(m => m.Bed).Name(Keys.Bed, " " + Keys.Bed);
            Map(m => m.PhoneNumber).Name(Keys.PhoneNumber, " " + Keys.PhoneNumber);
            Map(m => m.RoomNumber).Name(Keys.RoomNumber, " " + Keys.RoomNumber);
        }
    }
}
