// Stand-in for SYSPRO's e.net instance library and the SYSPRO server behind it, which can't be had here:
// not SYSPRO's code, written from LanraNex's calls. It answers the business objects that LanraNex calls
// (COMGET, COMFND, COMFGB, COMSET) from the XML files of the logged-on company, in the folder named after it
// in the Data folder beside this assembly; search configurations that COMSET saves go to its Search folder.
// Nothing goes to a network.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SYSPROInstanceLibrary
{
    public class SYSPROInstance
    {
        private static readonly Dictionary<string, string> Conditions = new Dictionary<string, string>
        {
            { "LIKE", "LIKE" }, { "GT", ">" }, { "GE", ">=" }, { "LT", "<" }, { "LE", "<=" }, { "EQ", "=" }, { "NE", "<>" }
        };

        private static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(SYSPROInstance).Assembly.Location), "Data");

        public SYSPROInstance(string clientBaseInstance, string impWrkIni, string impactIni, string port, string ipAddress, string hostServer)
        {
            ClientBaseInstance = clientBaseInstance;
            ImpWrkIni = impWrkIni;
            ImpactIni = impactIni;
            Port = port;
            IpAddress = ipAddress;
            HostServer = hostServer;
        }

        private string ClientBaseInstance { get; }
        private string ImpWrkIni { get; }
        private string ImpactIni { get; }
        private string Port { get; }
        private string IpAddress { get; }
        private string HostServer { get; }
        private string Operator { get; set; }
        private string NetworkUserName { get; set; }
        private string CompanyId { get; set; }
        private string ApplicationName { get; set; }

        private string CompanyFolder
        {
            get { return Path.Combine(DataFolder, CompanyId); }
        }

        public void SetOperatorDetails(string operatorCode, string networkUserName, string operatorPassword, string companyId, string companyPassword, string applicationName, string applicationId)
        {
            Operator = operatorCode;
            NetworkUserName = networkUserName;
            CompanyId = companyId;
            ApplicationName = applicationName;
        }

        public string CallBusinessObjectQuery(string businessObject, string xmlIn, string companyId)
        {
            var query = XElement.Parse(xmlIn);
            switch (businessObject)
            {
                case "COMGET": return Get(query.Element("Key"));
                case "COMFND": return Find(query);
                case "COMFGB": return FindGlobal(query);
                default: throw new NotSupportedException("Business object " + businessObject + " is not served here");
            }
        }

        /// <summary>
        /// COMSET: saves the search configuration in xmlIn, under its FileName (GS) or as a temporary one (GT)
        /// </summary>
        public string CallBusinessObjectUpdate(string businessObject, string xmlIn, string xmlParameters, string companyId)
        {
            var parameters = XElement.Parse(xmlParameters).Element("Parameters");
            var fileName = (string)parameters.Element("FileType") == "GT" ? "globalsearch_test_" + Guid.NewGuid().ToString("N") : (string)parameters.Element("FileName");
            var path = SearchFile(fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            XElement.Parse(xmlIn).Save(path);
            return new XElement("SetupComset", new XElement("Item", new XElement("FileName", path.Replace('/', '\\')))).ToString();
        }

        /// <summary>
        /// COMSET: deletes the search configuration that the parameters name
        /// </summary>
        public string CallBusinessObjectDelete(string businessObject, string xmlIn, string xmlParameters, string companyId)
        {
            File.Delete(SearchFile((string)XElement.Parse(xmlParameters).Element("Parameters").Element("FileName")));
            return string.Empty;
        }

        public string Translate(string text, bool stripAmpersand)
        {
            return stripAmpersand ? text.Replace("&", "") : text;
        }

        public void DisposeSYSPROInstance()
        {
            // no session is held open between calls
        }

        private string Get(XElement key)
        {
            switch ((string)key.Element("FileType") ?? (string)key.Element("Filetype"))
            {
                case "GP":
                    var allowed = Rows("AdmOperator").Any(row => IsOperator(row) && (string)row.Element("ConfigureSearch") == "Y");
                    return new XElement("Query", new XElement("AllowedToConfigureSearch", allowed)).ToString();
                case "IM":
                    return File.ReadAllText(Path.Combine(CompanyFolder, "IMPLNK.TXT"));
                case "GS":
                    return ConfigurationInForce().ToString();
                case "CT":
                    return new XElement("Query", new XElement("CustomFormTables",
                        CustomForms().Select(form => new XElement("CustomFormTable", (string)form.Attribute("Table"))))).ToString();
                case "CC":
                    var customForm = CustomForms().First(form => (string)form.Attribute("Table") == (string)key.Element("FileName"));
                    return new XElement("Query",
                        new XElement("CustomFormType", (string)customForm.Attribute("Type")),
                        new XElement("CustomFormColumns", customForm.Elements("Column").Select(column => new XElement("CustomFormColumn", column.Value)))).ToString();
                default:
                    throw new NotSupportedException("COMGET file type " + key + " is not served here");
            }
        }

        /// <summary>
        /// COMFND: the rows of a table that its Where keeps, with the columns asked for
        /// </summary>
        private string Find(XElement query)
        {
            var tableName = (string)query.Element("TableName");
            var columns = query.Element("Columns").Elements("Column").Select(column => column.Value).ToList();
            var rows = Select(tableName, query.Element("Where"), null).Take((int)query.Element("ReturnRows"));
            return new XElement(tableName, rows.Select(row => RowElement(row, columns))).ToString();
        }

        /// <summary>
        /// COMFGB: for each search of a configuration, the rows of its table in which one of its columns matches Value
        /// </summary>
        private string FindGlobal(XElement query)
        {
            var value = new Regex("^" + Regex.Escape((string)query.Element("Value")).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var category = (string)query.Element("Filter")?.Element("Category")?.Attribute("FilterValue");
            var fileName = (string)query.Element("FileName");
            var configuration = fileName == null ? ConfigurationInForce() : XElement.Load(SearchFile(fileName));

            var answer = new XElement("Query");
            foreach (var search in configuration.Elements("Search").Where(search => category == null || (string)search.Element("Category") == category))
            {
                var tableName = (string)search.Element("TableName");
                var columns = search.Element("Columns").Elements("Column").Select(column => column.Value).ToList();
                var rows = Select(tableName, search.Element("Where"), search.Element("OrderBy"))
                    .Where(row => columns.Any(column => value.IsMatch(row[column].ToString())))
                    .Take((int)search.Element("ReturnRows"))
                    .Select(row => RowElement(row, columns))
                    .ToList();
                answer.Add(new XElement("Search",
                    new XElement("Category", (string)search.Element("Category")),
                    new XElement("RowsReturned", rows.Count),
                    new XElement("HeaderDetails", new XElement("TableName", tableName)),
                    rows));
            }
            return answer.ToString();
        }

        /// <summary>
        /// The rows of a table file that the Where expressions keep, sorted by the OrderBy columns
        /// </summary>
        private IEnumerable<DataRowView> Select(string tableName, XElement where, XElement orderBy)
        {
            var table = new DataTable(tableName);
            foreach (var row in Rows(tableName))
            {
                foreach (var column in row.Elements().Where(column => !table.Columns.Contains(column.Name.LocalName)))
                    table.Columns.Add(column.Name.LocalName);
                var dataRow = table.NewRow();
                foreach (var column in row.Elements())
                    dataRow[column.Name.LocalName] = column.Value;
                table.Rows.Add(dataRow);
            }

            var filter = new StringBuilder();
            foreach (var expression in where?.Elements("Expression") ?? Enumerable.Empty<XElement>())
            {
                filter.AppendFormat(" {0} {1}[{2}] {3} '{4}'{5}",
                    (string)expression.Element("AndOr"), (string)expression.Element("OpenBracket"), (string)expression.Element("Column"),
                    Conditions[(string)expression.Element("Condition")], ((string)expression.Element("Value")).Replace("'", "''"), (string)expression.Element("CloseBracket"));
            }
            var sort = string.Join(", ", (orderBy?.Elements("Column") ?? Enumerable.Empty<XElement>()).Select(column => "[" + column.Value + "]"));

            return new DataView(table, filter.ToString(), sort, DataViewRowState.CurrentRows).Cast<DataRowView>();
        }

        private static XElement RowElement(DataRowView row, IEnumerable<string> columns)
        {
            return new XElement("Row", columns.Select(column => new XElement(column, row[column])));
        }

        /// <summary>
        /// The configuration saved for the operator, else for the operator's role, else for the system, else the shipped default
        /// </summary>
        private XElement ConfigurationInForce()
        {
            var role = Rows("AdmOperator").Where(IsOperator).Select(row => (string)row.Element("Role")).FirstOrDefault();
            var saved = new[] { "globalsearch_oper_" + Operator, "globalsearch_role_" + role, "globalsearch_system" }.Select(SearchFile).FirstOrDefault(File.Exists);
            return XElement.Load(saved ?? Path.Combine(CompanyFolder, "DefaultSearch.xml"));
        }

        private bool IsOperator(XElement adminOperatorRow)
        {
            return string.Equals((string)adminOperatorRow.Element("Operator"), Operator, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<XElement> Rows(string tableName)
        {
            return XElement.Load(Path.Combine(CompanyFolder, tableName + ".xml")).Elements("Row");
        }

        private IEnumerable<XElement> CustomForms()
        {
            return XElement.Load(Path.Combine(CompanyFolder, "CustomForms.xml")).Elements("CustomForm");
        }

        private string SearchFile(string fileName)
        {
            return Path.Combine(CompanyFolder, "Search", Path.GetFileNameWithoutExtension(fileName) + ".xml");
        }
    }
}
