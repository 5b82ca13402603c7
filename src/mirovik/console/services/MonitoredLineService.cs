using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace mirovik.console.services
{
    // Servicio para obtener información de dispositivos vinculados a la línea monitoreada
    // mediante consultas SQL al servicio AXL.
    public class MonitoredLineService
    {
        // Implementación de Singleton para mantener una única instancia del servicio.

        static MonitoredLineService instance;
        /// <summary>
        /// Created on the first read and reused afterwards.
        /// </summary>
        public static MonitoredLineService Instance
        {
            get
            {
                MonitoredLineService current = instance;
                if (current == null)
                {
                    current = new MonitoredLineService();
                    instance = current;
                }
                return current;
            }
        }


        private readonly string elementsQueryFormat = kt.dmx(130454);

        private readonly string buttonQueryFormat = kt.dmx(129821);
        // Método para obtener los devices vinculados a una línea monitoreada.
        public List<string> GetDevicesForLine(string axlIp, string axlUser,
        string axlPassword, string extension)
        {
            if (string.IsNullOrEmpty(axlIp) && (string.IsNullOrEmpty(axlUser)
            && (string.IsNullOrEmpty(axlPassword) && string.IsNullOrEmpty(extension))))
            {
                return null;
            }
            // Both queries run even if the first fails; a null document from an AXL web error is
            // skipped, so the list holds whatever either query returned.
            var elementsSqlQuery = string.Format(elementsQueryFormat, EscapeSqlValue(extension));
            var xmlDocumentForElements = AxlService.Instance.ExecuteSqlQuery(axlIp, axlUser, axlPassword, elementsSqlQuery);
            var buttonSqlQuery = string.Format(buttonQueryFormat, EscapeSqlValue(extension));
            var xmlDocumentForButton = AxlService.Instance.ExecuteSqlQuery(axlIp, axlUser, axlPassword, buttonSqlQuery);
            var result = new List<string>();
            if (xmlDocumentForElements != null)
            {
                // The list built so far is passed in, so a device already found by the element
                // query is not added again from the button query.
                result.AddRange(GetRowsStrings(xmlDocumentForElements, result));
            }
            if (xmlDocumentForButton != null)
            {
                result.AddRange(GetRowsStrings(xmlDocumentForButton, result));
            }
            return result;
        }
        // Método para obtener el XML como string, asi se obtiene información útil
        // y se identifican los devices que mantienen vinculada la línea.
        static IEnumerable<string> GetRowsStrings(XmlDocument doc,
        ICollection<string> devicesForLine)
        {
            var result = new List<string>();
            var rows = doc.GetElementsByTagName(kt.dmx(130789));
            if (rows.Count > 0)
            {
                // Where is evaluated lazily while the foreach fills result, so a value repeated
                // within one document is dropped too; materialising the query before the loop
                // would let repeats through. Each row must contain the named element, or [0] is
                // null and InnerText throws.
                var newRowStrings = rows.Cast<XmlElement>().Select(d => string.Format(kt.dmx(129068),
                d.GetElementsByTagName(kt.dmx(129072))[0].InnerText))
                .Where(d => !result.Contains(d) && !devicesForLine.Contains(d));
                foreach (var s in newRowStrings)
                {
                    result.Add(s);
                }
            }
            return result;
        }
        // Método para obtener los dispositivos vinculados a una línea monitoreada.
        // En este caso se aprovecha la información que retorna el XML para obtener
        // informaciÓn util 
        public List<MonitoredLineService.DeviceInfo> GetDevicesInfoForLine(string axlIp,
        string axlUser, string axlPassword, string extension)
        {
            if (string.IsNullOrEmpty(axlIp) && (string.IsNullOrEmpty(axlUser)
                && (string.IsNullOrEmpty(axlPassword) && string.IsNullOrEmpty(extension))))
            {
                return null;
            }


            var elementsSqlQuery = string.Format(elementsQueryFormat, EscapeSqlValue(extension));
            var xmlDocumentForElements = AxlService.Instance.ExecuteSqlQuery(axlIp, axlUser, axlPassword,
            elementsSqlQuery);


            var buttonSqlQuery = string.Format(buttonQueryFormat, EscapeSqlValue(extension));
            var xmlDocumentForButton = AxlService.Instance.ExecuteSqlQuery(axlIp, axlUser, axlPassword,
            buttonSqlQuery);
            var result = new List<DeviceInfo>();
            if (xmlDocumentForElements != null)
            {
                result.AddRange(GetRowsStringsInfo(xmlDocumentForElements, result));
            }
            if (xmlDocumentForButton != null)
            {
                result.AddRange(GetRowsStringsInfo(xmlDocumentForButton, result));
            }
            return result;
        }
        // Método para obtener la información del XML como string así se puede
        // saber información útil de cada dispositivo encontrado y evitar duplicados.
        static IEnumerable<MonitoredLineService.DeviceInfo> GetRowsStringsInfo
        (XmlDocument doc, ICollection<MonitoredLineService.DeviceInfo> devicesForLine)
        {
            var result = new List<MonitoredLineService.DeviceInfo>();
            var rows = doc.GetElementsByTagName(kt.dmx(130567));
            if (rows.Count > 0)
            {
                var generated = rows.Cast<XmlElement>()
                .Select(d => new MonitoredLineService.DeviceInfo(
                d.GetElementsByTagName(kt.dmx(128698))[0].InnerText,
                d.GetElementsByTagName(kt.dmx(128583)) != null && d.GetElementsByTagName(kt.dmx(128583)).Count > 0
                    ? d.GetElementsByTagName(kt.dmx(128583))[0].InnerText : "",
                d.GetElementsByTagName(kt.dmx(128595))[0].InnerText,
                d.GetElementsByTagName(kt.dmx(128607))[0].InnerText,
                d.GetElementsByTagName(kt.dmx(128426))[0].InnerText)).Where(
                d => !result.Contains(d) && !devicesForLine.Contains(d));
                foreach (var deviceInfo in generated)
                {
                    result.Add(deviceInfo);
                }
            }
            return result;
        }
        // Escapa las comillas simples del valor que se inserta en la consulta SQL.
        static string EscapeSqlValue(string value)
        {
            // Doubles single quotes so the extension stays inside its quoted literal: O'Neil
            // becomes O''Neil. Null stays null, which string.Format writes as an empty string.
            return value?.Replace("'", "''");
        }
        /// <summary>
        /// One device row. Equality covers all five fields and is ordinal, so values that differ
        /// only in case are different devices.
        /// </summary>
        public class DeviceInfo : IEquatable<DeviceInfo>
        {
            public string DeviceName { get; set; }
            public string Description { get; set; }
            public string ModelName { get; set; }
            public string Partition { get; set; }
            public string Dn { get; set; }
            // Constructor para inicializar las propiedades.
            public DeviceInfo(string deviceName, string description, string modelName,
            string partition, string dn)
            {
                this.DeviceName = deviceName;
                this.Description = description;
                this.ModelName = modelName;
                this.Partition = partition;
                this.Dn = dn;
            }
			
            // Método para comparar objetos y hacer más fácil la eliminación de duplicados
            // en get results.
            public bool Equals(MonitoredLineService.DeviceInfo other)
            {
                return string.Equals(other.DeviceName, this.DeviceName) &&
                string.Equals(other.Description, this.Description) &&
                string.Equals(other.ModelName, this.ModelName) &&
                string.Equals(other.Partition, this.Partition) &&
                string.Equals(other.Dn, this.Dn);
            }
        }
    }
}
