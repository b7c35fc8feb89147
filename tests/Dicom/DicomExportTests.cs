/*
 * Tests of the DICOM area against dcmtk peers on loopback: the connection test, sending the frame
 * through the wizard's last step, the worklist and query tabs, and the rules they rest on (failed
 * stores keep the file and say why; P-DATA is split to the peer's maximum PDU length).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LiveView.Dicom.Logic.ConnectionConfiguration;
using LiveView.Dicom.Model;
using LiveView.Dicom.Service;
using LiveView.Logic;
using LiveView.Logic.Dicom.Export;
using LiveView.Logic.Dicom.Export.Patient;
using LiveView.Logic.Dicom.Export.Sending;
using LiveView.Logic.Dicom.Settings;
using Xunit;

namespace LiveView.Tests.Dicom
{
    /// <summary>
    /// Runs the DICOM export code against dcmtk tools that DcmtkPeer starts as peers, and checks
    /// what each peer received, logged or answered. Each test points PacsSettings at its peer
    /// through SetPacs, then drives a view model or a StoreClient. The constructor makes a fresh
    /// temporary folder and clears the static PatientEntity.PatientHistory; Dispose deletes the
    /// folder and clears the history again, so no test sees another's files or patients. xUnit runs
    /// tests of one collection one after another, which matters here because PacsSettings.Set and
    /// PatientHistory are static.
    /// </summary>
    [Collection("AppSettings")]
    public class DicomExportTests : IDisposable
    {
        /// <summary>
        /// An N-format GUID makes the folder unique per test instance; every peer output folder and
        /// written file lives under it, so the recursive delete in Dispose removes them all.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lv-dicom-" + Guid.NewGuid().ToString("N"));

        public DicomExportTests()
        {
            Directory.CreateDirectory(_folder);
            // Cleared here as well as in Dispose, so the Sending test can assert that its patient
            // is the single history entry.
            PatientEntity.PatientHistory.Clear();
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
            PatientEntity.PatientHistory.Clear();
        }

        private static void SetPacs(DicomConnectionParameter worklist = null, DicomConnectionParameter store = null, DicomConnectionParameter query = null)
        {
            // A null parameter becomes a default DicomConnectionParameter, so the two services a
            // test doesn't use get its default AEs, host and port rather than values left by an
            // earlier test.
            worklist = worklist ?? new DicomConnectionParameter();
            store = store ?? new DicomConnectionParameter();
            query = query ?? new DicomConnectionParameter();
            PacsSettings.Set(s =>
            {
                s.InstitutionName = "Test institute";
                // TLS is switched off for all three services; none of the dcmtk peers here is
                // started with TLS options.
                s.LocalWorklistAE = worklist.LocalAE; s.RemoteWorklistAE = worklist.RemoteAE; s.RemoteWorklistHost = worklist.RemoteHost; s.RemoteWorklistPort = worklist.RemotePort; s.WorklistUseTls = false;
                s.LocalStoreAE = store.LocalAE; s.RemoteStoreAE = store.RemoteAE; s.RemoteStoreHost = store.RemoteHost; s.RemoteStorePort = store.RemotePort; s.StoreUseTls = false;
                s.LocalQueryAE = query.LocalAE; s.RemoteQueryAE = query.RemoteAE; s.RemoteQueryHost = query.RemoteHost; s.RemoteQueryPort = query.RemotePort; s.QueryUseTls = false;
            });
        }

        /// <summary>
        /// CreateDirectory returns the existing or new folder and also creates parents, so a nested
        /// name such as "wl/WL_SCP" works in one call.
        /// </summary>
        private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;

        /// <summary>
        /// A solid colour is enough; the tests check the stored dimensions, not pixel values.
        /// </summary>
        private static Bitmap Frame(int width, int height)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.Clear(Color.FromArgb(255, 200, 100, 50));
            return bitmap;
        }

        private string WriteFile(int width, int height)
        {
            // Each call writes a secondary capture with a fresh instance UID under a new name, and
            // the assert stops the test if the converter reports failure.
            var path = Path.Combine(_folder, Guid.NewGuid() + ".dcm");
            using (var frame = Frame(width, height))
                Assert.True(new DicomConverter().SaveImageAsDicomSecondaryCapture(frame, new WorklistEntry { PatientLastname = "Doe" }, new StudyContext(), new SeriesContext(),
                    new ImageContext { InstanceUID = DicomConverter.GenerateUID() }, path));
            return path;
        }

        private static async Task WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms at most 150 times, about 15 s, then returns without failing; the
            // caller's next assert reports a condition that never became true.
            for (var i = 0; i < 150 && !condition(); i++)
                await Task.Delay(100);
        }

        [Fact]
        public async Task TestConnection_IsOkAgainstStorescp_AndFailsAgainstAClosedPort()
        {
            // The doubled braces leave a literal {0} in the argument string handed to DcmtkPeer.
            using (var storescp = new DcmtkPeer("STORE_SCP", "storescp", $"-aet STORE_SCP -od {Folder("store")} {{0}}"))
            {
                SetPacs(store: storescp.Connection);
                var vm = new ConnectionSettingsViewModel();

                await vm.TestConnectionCommand.ExecuteAsync(null);
                Assert.Equal(VerificationStatus.Ok, vm.StoreConnectionParameter.ConnectionStatus);

                // FreePort gives a port nothing listens on, so the second verification ends in a
                // connection error rather than a rejection.
                vm.StoreConnectionParameter.RemotePort = DcmtkPeer.FreePort();
                await vm.TestConnectionCommand.ExecuteAsync(null);
                Assert.Equal(VerificationStatus.Fail, vm.StoreConnectionParameter.ConnectionStatus);
                Assert.Contains("Cannot connect", vm.StoreConnectionParameter.ErrorMessage);
            }
        }

        [Fact]
        public async Task Sending_StoresTheFrameOnStorescp_AndRecordsThePatient()
        {
            var received = Folder("received");
            using (var storescp = new DcmtkPeer("STORE_SCP", "storescp", $"-aet STORE_SCP -od {received} {{0}}"))
            using (var frame = Frame(64, 48))
            {
                SetPacs(store: storescp.Connection);
                var patient = new PatientEntity
                {
                    Worklist = new WorklistEntry { PatientLastname = "Doe", PatientFirstname = "John", PatientId = "PID001" },
                    StudyInstanceUID = DicomConverter.GenerateUID(), StudyCreationDate = DateTime.Now, StudyId = "42"
                };
                var series = new SeriesEntity { SeriesInstanceUID = DicomConverter.GenerateUID(), SeriesNumber = 1, SeriesDescription = "Biopsy" };
                var image = new ImageEntity { InstanceUID = DicomConverter.GenerateUID(), InstanceNumber = 1, ImageComment = "Left" };
                var vm = new WizardSendingViewModel { SelectedPatient = patient, SelectedSeries = series, SelectedImage = image };
                // ImageToSend is assigned through reflection instead of a plain property
                // assignment; the frame stays owned and disposed by the using above.
                typeof(WizardSendingViewModel).GetProperty(nameof(vm.ImageToSend)).SetValue(vm, frame);

                await vm.ConvertAndSendCommand.ExecuteAsync(null);

                // SendingSuccessful is the view model's own check that the temporary file is gone.
                Assert.True(vm.SendingSuccessful, vm.SendingMessage);
                Assert.Same(patient, PatientEntity.PatientHistory.Single());
                // The one file storescp wrote is dumped as text; PN values appear with ^ between
                // last and first name, and a 64x48 frame gives Rows 48 and Columns 64.
                var dump = DcmtkPeer.Run("dcmdump", Directory.GetFiles(received).Single());
                Assert.Contains("(0010,0010) PN [Doe^John]", dump);
                Assert.Contains($"(0020,000d) UI [{patient.StudyInstanceUID}]", dump);
                Assert.Contains($"(0020,000e) UI [{series.SeriesInstanceUID}]", dump);
                Assert.Contains($"(0008,0018) UI [{image.InstanceUID}]", dump);
                Assert.Contains("(0028,0010) US 48", dump);
                Assert.Contains("(0028,0011) US 64", dump);
            }
        }

        [Fact]
        public async Task WorklistTab_ListsTheEntriesOfWlmscpfs()
        {
            var dump = Path.Combine(_folder, "entry.txt");
            // A dcmdump-style text with one scheduled procedure step item; dump2dcm turns it into
            // the .wl file only after the first load, so the refresh must query again to find it.
            File.WriteAllText(dump, string.Join("\n",
                "(0008,0005) CS [ISO_IR 100]", "(0008,0050) SH [ACC001]", "(0010,0010) PN [Doe^John]", "(0010,0020) LO [PID001]",
                "(0010,0030) DA [19800102]", "(0010,0040) CS [M]", "(0020,000d) UI [1.2.3.4.5.6]", "(0032,1060) LO [Skin biopsy]",
                "(0040,0100) SQ (Sequence with undefined length #=1)", "(fffe,e000) na (Item with undefined length #=6)",
                "(0008,0060) CS [OT]", "(0040,0001) AE [LIVEVIEW]", "(0040,0002) DA [20260101]", "(0040,0003) TM [101500]", "(0040,0007) LO [Biopsy]", "(0040,0009) SH [SPS1]",
                "(fffe,e00d) na", "(fffe,e0dd) na", "(0040,1001) SH [RP1]"));
            var aeFolder = Folder("wl/WL_SCP");
            // The empty lockfile sits in the WL_SCP folder under the -dfp root, beside the .wl
            // file added later.
            File.WriteAllText(Path.Combine(aeFolder, "lockfile"), string.Empty);

            using (var wlmscpfs = new DcmtkPeer("WL_SCP", "wlmscpfs", $"-dfp {Path.GetDirectoryName(aeFolder)} {{0}}"))
            {
                SetPacs(worklist: wlmscpfs.Connection);
                var vm = new WizardPatientViewModel();
                // The view model loads the worklist on construction; with no .wl file yet, that
                // first load must come back empty.
                await WaitFor(() => !vm.WorklistSelection.IsBusy);
                Assert.Empty(vm.WorklistSelection.Entries);
                DcmtkPeer.Run("dump2dcm", $"{dump} {Path.Combine(aeFolder, "entry.wl")}");

                vm.RefreshWorklist.Execute(null);
                await WaitFor(() => !vm.WorklistSelection.IsBusy && vm.WorklistSelection.Entries.Count > 0);

                var entry = Assert.Single(vm.WorklistSelection.Entries);
                Assert.Equal(("Doe", "John", "PID001", "1.2.3.4.5.6", "ACC001", "Skin biopsy"),
                    (entry.PatientLastname, entry.PatientFirstname, entry.PatientId, entry.StudyInstanceUID, entry.AccessionNumber, entry.StudyDescription));
                Assert.Equal(new DateTime(1980, 1, 2), entry.PatientsDateOfBirth);
                // The scheduled date 20260101 and time 101500 combine into one DateTime.
                Assert.Equal(new DateTime(2026, 1, 1, 10, 15, 0), entry.ScheduledDateTime);
            }
        }

        [Fact]
        public async Task QueryTab_FindsAStudyHeldByDcmqrscp()
        {
            var config = Path.Combine(_folder, "dcmqrscp.cfg");
            // QR_SCP stores into the qr folder with read-write access and accepts any calling
            // peer.
            File.WriteAllText(config, $"NetworkTCPPort = 104\nMaxPDUSize = 16384\nMaxAssociations = 16\nHostTable BEGIN\nHostTable END\n" +
                                      $"VendorTable BEGIN\nVendorTable END\nAETable BEGIN\nQR_SCP {Folder("qr")} RW (100, 1024mb) ANY\nAETable END\n");
            var seed = Path.Combine(_folder, "seed.txt");
            // The SOP class UID is Secondary Capture Image Storage; the seed carries just the
            // patient and study attributes the query maps.
            File.WriteAllText(seed, string.Join("\n", "(0008,0016) UI [1.2.840.10008.5.1.4.1.1.7]", "(0008,0018) UI [1.2.3.9.1]",
                "(0008,1030) LO [Old study]", "(0010,0010) PN [Roe^Jane]", "(0010,0020) LO [PID777]", "(0020,000d) UI [1.2.3.9]", "(0020,000e) UI [1.2.3.9.0]"));
            DcmtkPeer.Run("dump2dcm", $"{seed} {seed}.dcm");

            using (var dcmqrscp = new DcmtkPeer("QR_SCP", "dcmqrscp", $"-c {config} {{0}}"))
            {
                // storescu loads the seed into the archive before the search, so a search on "Roe"
                // has exactly one study to find.
                DcmtkPeer.Run("storescu", $"-aec QR_SCP 127.0.0.1 {dcmqrscp.Port} {seed}.dcm");
                SetPacs(query: dcmqrscp.Connection);
                var vm = new WizardPatientViewModel();
                vm.WorklistQuery.PatientName = "Roe";

                await vm.WorklistQuery.SearchCommand.ExecuteAsync(null);

                var entry = Assert.Single(vm.WorklistQuery.Entries);
                Assert.Equal(("Roe", "Jane", "PID777", "1.2.3.9", "Old study"),
                    (entry.PatientLastname, entry.PatientFirstname, entry.PatientId, entry.StudyInstanceUID, entry.StudyDescription));
            }
        }

        /// <summary>
        /// --refuse makes storescp reject the association, while -od pointed at a folder that is
        /// deleted below makes it answer C-STORE with status 0xA700.
        /// </summary>
        [Theory]
        [InlineData("--refuse", "rejected")]
        [InlineData("-od {1}", "status 0xA700")]
        public async Task FailedStore_KeepsTheFile_AndTellsWhy(string options, string reason)
        {
            var output = Folder("vanishing");
            // Replace puts the output folder into {1}; the {0} placeholder stays for DcmtkPeer.
            using (var storescp = new DcmtkPeer("STORE_SCP", "storescp", $"-aet STORE_SCP {options.Replace("{1}", output)} {{0}}"))
            using (var client = new StoreClient(storescp.Connection))
            {
                // Without its output folder storescp answers C-STORE with "out of resources".
                Directory.Delete(output);
                var file = WriteFile(16, 16);

                await client.StoreFiles(new[] { file }, true);

                // A failed store must leave the source file in place and put the peer's reason in
                // LastErrorMessage.
                Assert.True(File.Exists(file));
                Assert.Contains(reason, client.LastErrorMessage);
            }
        }

        [Fact]
        public async Task PData_LargerThanThePeersMaximum_IsSplit()
        {
            // -pdu 4096 caps the maximum PDU length storescp announces, and trace logging prints
            // each PDU header it reads.
            using (var storescp = new DcmtkPeer("STORE_SCP", "storescp", $"-aet STORE_SCP -pdu 4096 -ll trace -od {Folder("split")} {{0}}"))
            using (var client = new StoreClient(storescp.Connection))
            {
                var file = WriteFile(64, 64);

                await client.StoreFiles(new[] { file }, true);

                Assert.Null(client.LastErrorMessage);
                // The release request comes after the last P-DATA, so waiting for it means the log
                // holds every PDU of the association.
                await WaitFor(() => storescp.Log.Contains("A-RELEASE-RQ"));
                // A PDU header is a type byte, a reserved byte and a 4-byte big-endian length;
                // type 04 is P-DATA-TF. The four hex bytes are joined and read as one number, for
                // example 00 00 0f fa gives 4090.
                var lengths = Regex.Matches(storescp.Log, "Read PDU HEAD TCP: 04 00 (\\w\\w) (\\w\\w) (\\w\\w) (\\w\\w)").Cast<Match>()
                    .Select(m => Convert.ToInt32(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value, 16)).ToList();
                // Four or more P-DATA PDUs show the file was split, and none may exceed the 4096
                // bytes storescp allowed.
                Assert.True(lengths.Count >= 4 && lengths.All(l => l <= 4096), string.Join(",", lengths));
            }
        }
    }
}
