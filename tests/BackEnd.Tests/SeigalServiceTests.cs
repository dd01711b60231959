/*
 * Runs SeigalService against an ini file named in App.config and a data service hosted on
 * loopback. Each test seeds Desk1's upload type and XML, raises a flag, starts the service and
 * polls until the flag reads "0", then checks what reached the data service or the ini file. The
 * host fixture is shared across the class, so pending server data carries between tests.
 * Separately, SgUpdateDetails jobs sharing one work dictionary are checked to be new work only
 * while no live job holds the same desk and status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.IO;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using CynoZo;
using CynoZo.SeigalServiceRef;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// The data service stand-in at the client address of the test App.config.
    /// </summary>
    public sealed class DataServiceHost : IDisposable
    {
        /// <summary>
        /// The same instance is passed to the host and read by the tests, so uploads the service
        /// makes can be inspected directly.
        /// </summary>
        public readonly SeigalDataService.SeigalDataService dataService = new SeigalDataService.SeigalDataService();
        private ServiceHost host;

        public DataServiceHost()
        {
            // Mono's ServiceHost.Open leaves an ambient TransactionScope on its thread, which makes
            // later SQLite opens there throw: open it on a thread of its own.
            Thread opener = new Thread(() => host = SeigalDataService.SeigalDataService.Host(dataService, "http://127.0.0.1:8734/SeigalDataService"));
            opener.Start();
            opener.Join();
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    /// <summary>
    /// The service as the host drives it, with the settings of the test App.config: ServiceInfo.test.ini
    /// beside the test assembly, and the data service stand-in at the client address.
    /// </summary>
    public sealed class SeigalServiceTests : IClassFixture<DataServiceHost>, IDisposable
    {
        /// <summary>
        /// The path in ServiceInfoPath is combined with the test assembly's folder, the file the
        /// service under test also uses.
        /// </summary>
        private readonly IniFile iniFile = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ServiceInfoPath"]));
        private readonly SeigalDataService.SeigalDataService dataService;
        private readonly SeigalService service = new SeigalService();

        public SeigalServiceTests(DataServiceHost dataServiceHost)
        {
            dataService = dataServiceHost.dataService;
            // Each test starts from an empty file holding only the seeded upload type and XML, so
            // flags left by an earlier test cannot fire.
            File.Delete(iniFile.path);
            iniFile.WriteEntryValue("Desk1", "uploadType", "PatientVersion");
            iniFile.WriteEntryValue("Desk1", "strXmlDataSet", "<NewDataSet><T><A>1</A></T></NewDataSet>");
        }

        public void Dispose()
        {
            // StopService runs only if the test started the service.
            if (service.Status != ServiceControllerStatus.Stopped)
                service.StopService();
        }

        private bool FlagResets(string strFlag)
        {
            // Up to 200 polls of 50 ms, about 10 seconds. The empty default keeps a missing entry
            // from counting as reset.
            for (int i = 0; i < 200; i++)
            {
                if (iniFile.GetEntryValue("Desk1", strFlag, "") == "0")
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        [Fact]
        public void ARaisedFlagRunsItsJobThroughTheDataServiceAndIsReset()
        {
            iniFile.WriteEntryValue("Desk1", "SgClientQueue", "1");
            service.Start(new string[0]);

            Assert.True(FlagResets("SgClientQueue"));
            // Reading pending data from DateTime.MinValue returns what the service uploaded: the
            // seeded XML.
            Assert.Equal("<NewDataSet><T><A>1</A></T></NewDataSet>",
                dataService.DownloadPending(DateTime.MinValue, SeigalServiceType.PatientVersion).XmlData);
        }

        [Fact]
        public void SgExpertDownloadRunsTheServerPendingJobAndIsReset()
        {
            // The server holds pending data before the service starts, and the test expects it
            // downloaded into strXmlDataSet.
            dataService.Upload("<Pending/>", SeigalServiceType.PatientVersion);
            iniFile.WriteEntryValue("Desk1", "SgExpertDownload", "1");
            service.Start(new string[0]);

            Assert.True(FlagResets("SgExpertDownload"));
            Assert.Equal("<Pending/>", iniFile.GetEntryValue("Desk1", "strXmlDataSet", ""));
        }

        [Fact]
        public void PauseStartsNoNewJobAndRaisesPropertyChanged()
        {
            List<string> changes = new List<string>();
            // Subscribed before Start, so the Start and Pause transitions each add one "Status".
            service.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            service.Start(new string[0]);
            service.Pause();
            iniFile.WriteEntryValue("Desk1", "SgClientQueue", "1");
            // A flag raised while paused is still "1" after half a second, showing no job ran;
            // after Continue it is expected to reset.
            Thread.Sleep(500);

            Assert.Equal("1", iniFile.GetEntryValue("Desk1", "SgClientQueue", ""));
            Assert.Equal(ServiceControllerStatus.Paused, service.Status);
            Assert.Equal(new[] { "Status", "Status" }, changes);
            service.Continue();
            Assert.True(FlagResets("SgClientQueue"));
        }

        [Fact]
        public void ARunningJobIsNoNewWorkUntilItIsDisposed()
        {
            Dictionary<string, ThreadWorkData> workSet = new Dictionary<string, ThreadWorkData>();
            SgUpdateDetails job = new SgUpdateDetails("Desk1", "Data Source=:memory:", "", "", SgUpdateStatus.SgClientQueue, workSet);
            // A SQLite in-memory connection, expected open while the job lives and closed once it
            // is disposed.
            var conSeigal = job.SeigalConnection;
            Assert.Equal(ConnectionState.Open, conSeigal.State);

            Assert.True(job.IsNewWork());
            // Same desk and status as the live job, so not new; the next line's different status
            // is new.
            Assert.False(new SgUpdateDetails("Desk1", "", "", "", SgUpdateStatus.SgClientQueue, workSet).IsNewWork());
            Assert.True(new SgUpdateDetails("Desk1", "", "", "", SgUpdateStatus.SgClientDownload, workSet).IsNewWork());
            job.Dispose();
            Assert.Equal(ConnectionState.Closed, conSeigal.State);
            // After Dispose the same desk and status count as new work again.
            Assert.True(new SgUpdateDetails("Desk1", "", "", "", SgUpdateStatus.SgClientQueue, workSet).IsNewWork());
        }
    }
}
