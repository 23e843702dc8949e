using System;
using System.Threading;
using Evmeria.Lornelin.Service.Regulator;
using Xunit;

namespace Evmeria.Lornelin.Tests
{
    public class RegulatorTests
    {
        public RegulatorTests() { StandIns.Start(); }

        [Fact]
        public void RegulatorRecycleBinAddsOneTrailingSeparatorAndIgnoresBlanks()
        {
            AS2Regulator regulator = new AS2Regulator();
            regulator.RegulatorRecycleBin = @"D:\Temp";
            Assert.Equal(@"D:\Temp\", regulator.RegulatorRecycleBin);
            regulator.RegulatorRecycleBin = @"E:\Bin\";
            Assert.Equal(@"E:\Bin\", regulator.RegulatorRecycleBin);
            regulator.RegulatorRecycleBin = "  ";
            Assert.Equal(@"E:\Bin\", regulator.RegulatorRecycleBin);
        }

        [Fact]
        public void TickerRaisesETickWithItselfAsSender()
        {
            Ticker ticker = new Ticker(7, 50, "TickTest");
            object sender = null;
            ManualResetEvent ticked = new ManualResetEvent(false);
            ticker.eTick += s => { sender = s; ticked.Set(); };
            ticker.Start();
            Assert.True(ticked.WaitOne(10000));
            ticker.Stop();
            Assert.Same(ticker, sender);
            Assert.Equal(7, ((Ticker)sender).Identifier);
        }
    }
}
