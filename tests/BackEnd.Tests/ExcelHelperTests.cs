/*
 * Reads Workbook.xls from the test output folder through ExcelHelper. It checks the sheet names in
 * the order listed and the rows a sheet yields, and that a path with no file behind it throws.
 */
using System;
using System.Data;
using System.IO;
using ElveTec.DBManager;
using Xunit;

namespace BackEnd.Tests
{
    public class ExcelHelperTests
    {
        private static readonly string strWorkbook = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Workbook.xls");

        [Fact]
        public void ListsTheSheetsAndReadsOneWithItsHeaderRow()
        {
            Assert.Equal(new[] { "Patients$", "1Rubrics$" }, ExcelHelper.GetExcelSheetNameList(strWorkbook));

            DataTable dtRubrics = ExcelHelper.ExcecuteDataTable(strWorkbook, "1Rubrics$");
            // The sheet's first row is read as column names, so Rubric is a header and Fever is
            // the first data row.
            Assert.Equal("Fever", dtRubrics.Rows[0]["Rubric"]);
            Assert.Equal(2, ExcelHelper.ExcecuteDataTable(strWorkbook, "Patients$").Rows.Count);
        }

        [Fact]
        public void AWorkbookThatDoesNotExistThrows()
        {
            Assert.ThrowsAny<Exception>(() => ExcelHelper.GetExcelSheetNameList(Path.Combine(Path.GetTempPath(), "missing.xls")));
        }
    }
}
