using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Text.RegularExpressions;

namespace ElveTec.DBManager
{
    /// <summary>
    /// Excel Helper that reads Excel workbooks through an OleDb connection.
    /// </summary>
    public sealed class ExcelHelper
    {
        #region public methods

        /// <summary>
        /// Builds exel connection string using excel file name.
        /// </summary>
        /// <param name="excelFileName">Excel file full name and full path.</param>
        /// <returns>Excel connection string.</returns>
        internal static string GetExcelConnectionString(string excelFileName)
        {
            // The file name is concatenated as is; a path containing ';' changes how the
            // connection string is parsed. The Jet 4.0 provider with Excel 8.0 handles .xls
            // workbooks.
            return "Provider=Microsoft.Jet.Oledb.4.0;Data Source=" +
                            excelFileName + ";Extended Properties=Excel 8.0;";
        }

        /// <summary>
        /// Get all sheetnames in the Excel workbook.
        /// </summary>
        /// <param name="excelFileName">Excel file name including path.</param>
        /// <returns>List of sheetnames. Null value, if no sheetnames exist.</returns>
        public static IList<string> GetExcelSheetNameList(string excelFileName)
        {
            // Stays null, not an empty list, when the workbook exposes no tables.
            IList<string> sheetList = null;

            using (OleDbConnection cnn =
                                    new OleDbConnection(
                                        GetExcelConnectionString(excelFileName)))
            {
                cnn.Open();

                DataTable schemaTable = cnn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                if (schemaTable != null && schemaTable.Rows.Count > 0)
                {
                    sheetList = new List<string>();

                    string sheetName;
                    foreach (DataRow sRow in schemaTable.Rows)
                    {
                        sheetName = sRow["TABLE_NAME"].ToString();
                        // Names that start with a digit come back quoted, e.g. '1Data$'; the
                        // quotes are stripped to give 1Data$, which can be used in brackets.
                        if (Regex.IsMatch(sheetName, @"^'\d\w+\$'$"))
                        {
                            sheetName = sheetName.Substring(1, sheetName.Length-2);
                        }

                        // Named ranges are listed too, not only worksheets ending in '$'.
                        sheetList.Add(sheetName);
                    }
                }
            }

            return sheetList;
        }

        /// <summary>
        /// Reads all records for a specified sheetname into datatable object.
        /// </summary>
        /// <param name="excelFileName">Excel file including complete path.</param>
        /// <param name="sheetName">Name of worksheet from excel workbook.</param>
        /// <returns>Datatable with all records read from specified sheetname.</returns>
        public static DataTable ExcecuteDataTable(string excelFileName, string sheetName)
        {
            DataTable dtbl = null;

            using (OleDbConnection cnn = new OleDbConnection(GetExcelConnectionString(excelFileName)))
            {

                // Brackets delimit the name, so ']' is removed to keep it from closing the
                // identifier early; a null name gives an empty identifier.
                OleDbCommand cmd = new OleDbCommand("Select * FROM [" + (sheetName ?? string.Empty).Replace("]", string.Empty) + "]", cnn);

                cnn.Open();

                OleDbDataAdapter adptr = new OleDbDataAdapter(cmd);
                DataSet excelData = new DataSet();
                // The table is fetched by name from the dataset filled inside the using block; the
                // DataTable stays usable after the connection is disposed.
                adptr.Fill(excelData, "ExcelTable");
                dtbl = excelData.Tables["ExcelTable"];
            }

            return dtbl;
        }

        #endregion
    }
}
