using CsvHelper.Configuration;
using ValraNix.API.Entities;

namespace ValraNix.API.Models
{
    /// <summary>
    /// Columns of a speed-dial CSV (POST api/speedDial/import/{id}), by header name, as the template
    /// (SpeedDialController.GetTemplate) writes them: "Name, DisplayName, Number, Email, Partition".
    /// The template puts a space after each comma, so each column also answers to its name with a leading space.
    /// </summary>
    public sealed class SpeedDialCSVClassMap : ClassMap<SpeedDialDirectoryUser>
    {
        /// <summary>
        /// CsvHelper compares header text exactly. Each alternative therefore has to match the
        /// file's header as written.
        /// </summary>
        public SpeedDialCSVClassMap()
        {
            Map(m => m.Name).Name("Name", " Name");
            Map(m => m.DisplayName).Name("DisplayName", " DisplayName");
            Map(m => m.Number).Name("Number", " Number");
            Map(m => m.Email).Name("Email", " Email");
            Map(m => m.Partition).Name("Partition", " Partition");
        }
    }
}
