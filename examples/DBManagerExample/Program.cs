using System;
using System.Data;
using System.IO;
using System.Threading;
using ElveTec.ExceptionManager;

namespace ElveTec.DBManager.Example
{
    /// <summary>
    /// Uses the library as a caller does: the database that App.config names, a workbook, and the
    /// exception log.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();

            // The first run creates the example database from Example.sql.
            if (!File.Exists("Example.db"))
                AbstractDBManager.ExecuteNonQuery(CommandType.Text, File.ReadAllText("Example.sql"));

            foreach (DataRow row in AbstractDBManager.ExecuteDataTable(CommandType.Text, "SELECT Id, Name FROM Patients").Rows)
                Console.WriteLine("Patient " + row["Id"] + ": " + row["Name"]);

            DataTable dtPatient = AbstractDBManager.ExecuteDataTable("GetPatient", new[] { new ParamList("@Id", 2) });
            Console.WriteLine("GetPatient @Id=2: " + dtPatient.Rows[0]["Name"]);

            foreach (string sheetName in ExcelHelper.GetExcelSheetNameList("Example.xls"))
                Console.WriteLine("Sheet " + sheetName + ": " + ExcelHelper.ExcecuteDataTable("Example.xls", sheetName).Rows.Count + " rows");

            try
            {
                AbstractDBManager.ExecuteScalar(CommandType.Text, "SELECT Name FROM Missing");
            }
            catch (Exception ex)
            {
                ExceptionLog.GetInstance().Publish(ex);
                // Publish logs on a thread-pool thread; give it time before the program ends.
                Thread.Sleep(1000);
            }
        }
    }
}
