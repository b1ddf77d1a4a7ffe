/*
 * Exercises summit.Generator over a serial link, with GeneratorStandIn answering from its state
 * table on the far end. A test opens end A, usually turns power on, then calls one Generator
 * method or sends a packet from GeneratorStandIn. It checks standIn.State and standIn.Received for
 * what reached the device, and Generator's properties and event counters for what it took from the
 * replies. FallSilent stops the answers, and asynchronous effects are awaited with WaitUntil.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using summit;
using Xunit;

namespace summit.Tests
{
    // Each test gets its own socat pseudo-terminal pair, with the generator stand-in on one end and
    // a new Generator for the other end, the way a console program uses the library.
    public sealed class GeneratorTests : IDisposable
    {
        /// <summary>
        /// A fresh temporary folder per test instance keeps this test's A and B link names apart
        /// from any other's.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("summit").FullName;
        private readonly Process socat;
        private readonly GeneratorStandIn standIn;
        private readonly Generator generator = new Generator();

        public GeneratorTests()
        {
            // The test body holds a thread-pool thread while it waits, and Generator's receive
            // handler and timers run on the pool too, which starts with one thread a core.
            ThreadPool.SetMinThreads(8, 8);
            // socat joins two raw pseudo-terminals without echo and links them as A and B; the
            // links appear only after the process starts, hence the wait before B is opened.
            socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/A pty,raw,echo=0,link={folder}/B");
            Assert.True(WaitUntil(() => File.Exists(folder + "/A") && File.Exists(folder + "/B")));
            standIn = new GeneratorStandIn(folder + "/B");
        }

        public void Dispose()
        {
            // The return is ignored because it is false when a test never opened the port; socat
            // is stopped and waited on before its folder is deleted.
            generator.CloseGeneratorComPort();
            standIn.Dispose();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }

        private string Port => folder + "/A";

        /// <summary>
        /// Polls every 20 ms and returns false once more than the limit has passed, so a condition
        /// that never holds costs about three seconds by default.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int milliseconds = 3000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>
        /// Matches the end of each recorded line, so the frame's checksum and length prefix need
        /// not be computed.
        /// </summary>
        private bool StandInGot(string body) => standIn.Received.Any(line => line.EndsWith(body));

        private void OpenAndTurnOn()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            Assert.True(generator.TurnOn(Generator.PowerOnOffType.OnNormal));
        }

        [Fact]
        public void OpensAndClosesThePortAndFailsOnANameThatCannotBeOpened()
        {
            // A path with nothing behind it must fail to open, a second close returns false, and
            // the two-argument open, here with debug off, works again after a close.
            Assert.False(generator.OpenGeneratorComPort(folder + "/missing"));
            Assert.True(generator.OpenGeneratorComPort(Port));
            Assert.True(generator.CloseGeneratorComPort());
            Assert.False(generator.CloseGeneratorComPort());
            Assert.True(generator.OpenGeneratorComPort(Port, false));
            Assert.True(generator.CloseGeneratorComPort());
        }

        [Fact]
        public void TurnOnFromLowPowerWaitsForTheResetNoticeThenOnlyLoadsWhenPowered()
        {
            // TurnOn fails before any port is open. From U01 = 0, the first TurnOn sets U01 to 1,
            // which GeneratorStandIn answers with A04=1, and the test expects E00=0 sent,
            // ResetStat 1 and no parameters loaded.
            Assert.False(generator.TurnOn(Generator.PowerOnOffType.OnNormal));
            OpenAndTurnOn();
            Assert.Equal("1", standIn.State["U01"]);
            Assert.True(StandInGot("&W&E00=0"));
            Assert.Equal(1, generator.ResetStat);
            Assert.Equal("", generator.Model);

            // A second TurnOn while powered leaves U01 at 1 even for OnCalibrate and loads the
            // parameters; passing Off to TurnOn is refused.
            Assert.True(generator.TurnOn(Generator.PowerOnOffType.OnCalibrate));
            Assert.Equal("1", standIn.State["U01"]);
            Assert.Equal("HF 50-150", generator.Model);
            Assert.Equal(70, generator.KVp);
            Assert.False(generator.TurnOn(Generator.PowerOnOffType.Off));
        }

        [Fact]
        public void TurnOnCalibrateSendsPowerTwo()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            Assert.True(generator.TurnOn(Generator.PowerOnOffType.OnCalibrate));
            Assert.Equal("2", standIn.State["U01"]);
        }

        [Fact]
        public void TurnOffClearsTheCachedParametersAndRaisesTheEvents()
        {
            OpenAndTurnOn();
            Assert.True(generator.RequestGenParameters());
            // The counters are cleared after loading so the 1s asserted below can only come from
            // TurnOff.
            generator.GenConfEvent = 0;
            generator.GenUserEvent = 0;

            Assert.True(generator.TurnOff());
            Assert.Equal("0", standIn.State["U01"]);
            Assert.Equal(0, generator.PowerOnStatus);
            Assert.Equal("", generator.Model);
            Assert.Equal(0, generator.KVp);
            Assert.Equal(1, generator.GenConfEvent);
            Assert.Equal(1, generator.GenUserEvent);
        }

        [Fact]
        public void RequestGenParametersLoadsConfigurationAndUserValues()
        {
            OpenAndTurnOn();
            Assert.True(generator.RequestGenParameters());

            Assert.Equal(new[] { "2.10", "1.04", "HF 50-150" }, new[] { generator.GenSwVersion, generator.ConSwVersion, generator.Model });
            Assert.Equal(new[] { 50, 40, 150 }, new[] { generator.MaxKw, generator.MinkVp, generator.MaxkVp });
            // Each chart is read only up to its station count and must match GeneratorStandIn's
            // C08, C09, C15 and C16 lists.
            Assert.Equal(new[] { 10, 25, 50, 100 }, generator.MaSmallChart.Take(generator.MaxSmallMaStations));
            Assert.Equal(new[] { 100, 200, 320, 400, 500 }, generator.MaLargeChart.Take(generator.MaxLargeMaStations));
            Assert.Equal(new[] { 0.5f, 1, 2, 4, 8 }, generator.MAsSmallChart.Take(generator.MaxSmallmAsStations));
            Assert.Equal(new[] { 1, 2.5f, 5, 10, 20, 40 }, generator.MAsLargeChart.Take(generator.MaxLargemAsStations));
            Assert.Equal(new[] { 1, 1, 1, 0, 1234 }, new[] { generator.TableReceptor, generator.WallReceptor, generator.TableAECAvail, generator.WallAECAvail, generator.TotExposures });
            Assert.Equal(new[] { 1, 70, 100, 0, 1, 0, 0 }, new[] { generator.PowerOnStatus, generator.KVp, generator.MA, generator.AecLeft, generator.AecCenter, generator.AecRight, generator.AecDensity });
            Assert.Equal(new[] { "S", "T" }, new[] { generator.FocalSpot, generator.ReceptorInuse });
            Assert.Equal(10f, generator.MAs);
        }

        [Fact]
        public void TechniquesAreStagedAndShownAfterTheGeneratorReplies()
        {
            OpenAndTurnOn();
            generator.KVp = 81;
            generator.FocalSpot = "L";
            generator.MAs = 12.5f;
            generator.MA = 200;
            // Parameters were never requested, so the shown kVp is still 0 right after the
            // assignment: the setter only stages the value.
            Assert.Equal(0, generator.KVp);

            Assert.True(generator.UpdateGenTechniques());
            // The staged mAs reaches the device as the text 12.5, and each property shows its new
            // value only after the reply.
            Assert.Equal(new[] { "81", "L", "12.5", "200" }, new[] { standIn.State["U02"], standIn.State["U03"], standIn.State["U04"], standIn.State["U05"] });
            Assert.Equal(81, generator.KVp);
            Assert.Equal("L", generator.FocalSpot);
            Assert.Equal(12.5f, generator.MAs);
            Assert.Equal(200, generator.MA);
        }

        [Fact]
        public void StagedValuesAreNotShownWhenTheGeneratorDoesNotReply()
        {
            OpenAndTurnOn();
            Assert.True(generator.RequestGenParameters());
            // The 1000 ms silence leaves the update unanswered, so the shown kVp stays at the
            // loaded 70 rather than the staged 90.
            standIn.FallSilent(1000);
            generator.KVp = 90;

            Assert.False(generator.UpdateGenTechniques());
            Assert.Equal(70, generator.KVp);
        }

        [Fact]
        public void AecDensityIsSentAsU10()
        {
            OpenAndTurnOn();
            generator.AecDensity = -2;
            Assert.True(generator.UpdateGenDensity());
            Assert.Equal("-2", standIn.State["U10"]);
            Assert.Equal(-2, generator.AecDensity);
        }

        [Fact]
        public void AecFieldsAreSentAsU07ToU09()
        {
            OpenAndTurnOn();
            generator.AecLeft = 1;
            generator.AecCenter = 0;
            generator.AecRight = 1;
            Assert.True(generator.UpdateGenAecPosition());
            Assert.Equal(new[] { "1", "0", "1" }, new[] { standIn.State["U07"], standIn.State["U08"], standIn.State["U09"] });
            Assert.Equal(new[] { 1, 0, 1 }, new[] { generator.AecLeft, generator.AecCenter, generator.AecRight });
        }

        [Fact]
        public void ReceptorIsSentAsU06()
        {
            OpenAndTurnOn();
            generator.ReceptorInuse = "W";
            Assert.True(generator.UpdateGenReceptor());
            Assert.Equal("W", standIn.State["U06"]);
            Assert.Equal("W", generator.ReceptorInuse);
        }

        [Fact]
        public void GeneratorMessagesAreShownAndClearedByTheAcknowledgement()
        {
            OpenAndTurnOn();
            // Each type is the digit in E01 to E03, and Substring(7) drops the seven characters of
            // &G&E01= to leave the shown text.
            foreach ((string body, int type) in new[] { ("&G&E01=Tube overheat", 1), ("&G&E02=Door open", 2), ("&G&E03=Calibrate soon", 3) })
            {
                generator.GenErrorEvent = 0;
                standIn.Send(body);
                Assert.True(WaitUntil(() => generator.GenErrorEvent == 1));
                Assert.Equal(body.Substring(7), generator.GenErrMsg);
                Assert.Equal(type, generator.ErrMsgType);
            }

            Assert.True(generator.AckGenErrorMessage());
            Assert.Equal("", generator.GenErrMsg);
            Assert.Equal(0, generator.ErrMsgType);
        }

        [Fact]
        public void WorkStationErrorIsSentAsE04()
        {
            OpenAndTurnOn();
            Assert.True(generator.WorkStationError(7));
            Assert.Equal("7", standIn.LastWorkstationError);
        }

        [Fact]
        public void GeneratorStartedPacketsAreAppliedAnsweredAndRaiseEvents()
        {
            OpenAndTurnOn();
            Assert.True(generator.RequestGenParameters());
            generator.GenUserEvent = 0;
            generator.GenConfEvent = 0;

            // Generator applies U02 and C04, raises both events and echoes the packet with C03
            // filled from its loaded model.
            standIn.Send("&G&U02=81&C03=?&C04=60");
            Assert.True(WaitUntil(() => generator.GenUserEvent == 1 && generator.GenConfEvent == 1));
            Assert.Equal(81, generator.KVp);
            Assert.Equal(60, generator.MaxKw);
            Assert.Equal(0, generator.MisGenUserEvent);
            Assert.True(WaitUntil(() => StandInGot("&G&U02=81&C03=HF 50-150&C04=60")));

            standIn.Send("&G&C08=?&C09=?&C15=?&C16=?");
            Assert.True(WaitUntil(() => StandInGot("&G&C08=10,25,50,100&C09=100,200,320,400,500&C15=0.5,1,2,4,8&C16=1,2.5,5,10,20,40")));

            // GenUserEvent is still 1 from the first packet, and this next user value sets
            // MisGenUserEvent while still applying kVp 82.
            standIn.Send("&G&U02=82");
            Assert.True(WaitUntil(() => generator.MisGenUserEvent == 1));
            Assert.Equal(82, generator.KVp);

            // SendLine's 100 ms spacing puts the E02 warning right after the A03 value, so the
            // test expects it counted against that value.
            standIn.Send("&G&A03=12.5");
            standIn.Send("&G&E02=Low mAs");
            Assert.True(WaitUntil(() => generator.PostmAsErr == 1));
            Assert.Equal(12.5f, generator.PostmAs);
            Assert.Equal(1, generator.PostmAsRx);

            standIn.Send("&G&U01=0");
            Assert.True(WaitUntil(() => generator.Model == ""));
            Assert.Equal(0, generator.KVp);
        }

        [Fact]
        public void PostmAsErrIsNotSetByAWarningAfterTheWindow()
        {
            OpenAndTurnOn();
            standIn.Send("&G&A03=8");
            // A 700 ms gap puts the warning outside that window: it is still shown, but PostmAsErr
            // stays 0.
            Thread.Sleep(700);
            standIn.Send("&G&E02=Late warning");
            Assert.True(WaitUntil(() => generator.ErrMsgType == 2));
            Assert.Equal(1, generator.PostmAsRx);
            Assert.Equal(0, generator.PostmAsErr);
        }

        [Fact]
        public void WatchdogPollsReportsTheLostLinkOnceAndItsReturn()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            Assert.True(WaitUntil(() => StandInGot("&W&U01=?")));

            // The loss must be reported within the 3500 ms silence. After clearing the flag by
            // hand, it must stay 0, so the loss is reported once; the return is reported with
            // E00=0 sent.
            standIn.FallSilent(3500);
            Assert.True(WaitUntil(() => generator.GenComLostEvent == 1, 3500));
            generator.GenComLostEvent = 0;
            Assert.Equal(0, generator.GenComReestablishedEvent);

            Assert.True(WaitUntil(() => generator.GenComReestablishedEvent == 1, 5000));
            Assert.True(StandInGot("&W&E00=0"));
            Assert.Equal(0, generator.GenComLostEvent);
        }

        [Fact]
        public void DebugQueuesTimeStampEachPacketIntoTheFirstEmptySlot()
        {
            Assert.True(generator.OpenGeneratorComPort(Port, true));
            Assert.True(generator.WorkStationError(3));
            // Each entry is seconds, milliseconds and two asterisks before the frame. The sent
            // copy ends in two newlines, and the received echo of the same W packet in one. 0008
            // is the length of &W&E04=3.
            Assert.Matches(@"^\d\d\.\d{3}\*\*~U&[0-9A-F]{8}&0008&W&E04=3\n\n$", generator.GenTxMessage[0]);
            Assert.Matches(@"^\d\d\.\d{3}\*\*~U&[0-9A-F]{8}&0008&W&E04=3\n$", generator.GenRxMessage[0]);
            Assert.Equal("", generator.GenTxMessage[1]);
            Assert.Equal(1, generator.GenTxMsgEvent);
            Assert.Equal(1, generator.GenRxMsgEvent);

            Assert.True(generator.WorkStationError(4));
            Assert.EndsWith("&W&E04=4\n\n", generator.GenTxMessage[1]);
            Assert.EndsWith("&W&E04=4\n", generator.GenRxMessage[1]);
        }

        [Fact]
        public void PacketsAreFramedWithByteSumAndLength()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            // The body &W&U02=? sums to 38+87+38+85+48+50+61+63 = 470, hex 1D6, over 8 characters,
            // giving the expected frame.
            generator.sendDataToConsole("&W&U02=?");
            Assert.True(WaitUntil(() => standIn.Received.Contains("~U&000001D6&0008&W&U02=?")));
        }

        [Fact]
        public void ALineThatTimesOutIsNotTakenForThePacketBeforeIt()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            // Generator's polls go unanswered during the test, so only the packets sent here reach
            // it.
            standIn.FallSilent(3000);
            standIn.Send("&G&E03=Once");
            Assert.True(WaitUntil(() => StandInGot("&G&E03=Once")));

            string late = GeneratorStandIn.Frame("&G&E03=Late");
            // Five characters go out without a line end and the rest a second later; the test
            // expects Late answered and Once answered exactly once.
            standIn.SendLine(late.Substring(0, 5), false);
            Thread.Sleep(1000);
            standIn.SendLine(late.Substring(5));
            Assert.True(WaitUntil(() => StandInGot("&G&E03=Late")));
            Assert.Equal(1, standIn.Received.Count(line => line.EndsWith("&G&E03=Once")));
        }

        /// <summary>
        /// The body &amp;G&amp;E01=Bad sums to 637, hex 27D, over 10 characters, hex 000A; the
        /// cases break the marker, then the checksum by one, then the length by one.
        /// </summary>
        [Theory]
        [InlineData("~V&0000027D&000A&G&E01=Bad")]
        [InlineData("~U&0000027E&000A&G&E01=Bad")]
        [InlineData("~U&0000027D&000B&G&E01=Bad")]
        public void PacketsWithAWrongMarkerChecksumOrLengthAreDropped(string line)
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            standIn.SendLine(line);
            // The good packet that follows must still be answered and set ErrMsgType 3.
            standIn.Send("&G&E03=Good");
            Assert.True(WaitUntil(() => StandInGot("&G&E03=Good")));
            Assert.False(StandInGot("&G&E01=Bad"));
            Assert.Equal(3, generator.ErrMsgType);
        }

        [Theory]
        [InlineData("#")]
        [InlineData("")]
        [InlineData("7O")]
        public async Task AReplyWithAMalformedFieldIsAskedAgainUntilItIsClean(string malformed)
        {
            OpenAndTurnOn();
            standIn.State["U02"] = malformed;
            // The call runs on another task because it keeps asking while U02 is malformed; once
            // three U02 queries have arrived the value is made valid, and it must finish within 5
            // s.
            Task<bool> request = Task.Run(() => generator.RequestGenParameters());
            Assert.True(WaitUntil(() => standIn.Received.Count(line => line.Contains("&U02=?")) >= 3));
            standIn.State["U02"] = "75";

            Assert.True(await request.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal(75, generator.KVp);
        }

        [Fact]
        public void RetryCountResendsAnUnansweredCommandAndIsClampedToFour()
        {
            Assert.True(generator.OpenGeneratorComPort(Port));
            standIn.FallSilent(10000);
            // RetryCount 2 gives three sends, the first plus two retries; RetryCount 9 gives five,
            // held to four retries. Densities 0 and 1 keep the counts apart.
            generator.RetryCount = 2;
            Assert.False(generator.UpdateGenDensity());
            Assert.Equal(3, standIn.Received.Count(line => line.EndsWith("&W&U10=0")));

            generator.RetryCount = 9;
            generator.AecDensity = 1;
            Assert.False(generator.UpdateGenDensity());
            Assert.Equal(5, standIn.Received.Count(line => line.EndsWith("&W&U10=1")));
        }
    }
}
