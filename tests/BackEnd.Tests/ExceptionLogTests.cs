/*
 * Checks that ExceptionLog publishes an exception's message to log4net framed by dashed lines,
 * with a newline at each end, by capturing events in a MemoryAppender.
 */
using System;
using System.Linq;
using System.Threading;
using ElveTec.ExceptionManager;
using log4net.Appender;
using Xunit;

namespace BackEnd.Tests
{
    public class ExceptionLogTests
    {
        [Fact]
        public void PublishWritesTheFramedMessageThroughLog4net()
        {
            MemoryAppender appender = new MemoryAppender();
            log4net.Config.BasicConfigurator.Configure(appender);

            ExceptionLog.GetInstance().Publish(new InvalidOperationException("sync failed"));

            string strMessage = null;
            // Polls every 50 ms for up to 400 tries, about 20 seconds, so a message logged after
            // Publish returns is still found.
            for (int i = 0; i < 400 && strMessage == null; i++)
            {
                Thread.Sleep(50);
                strMessage = appender.GetEvents().Select(e => e.RenderedMessage).FirstOrDefault(m => m.Contains("sync failed"));
            }
            Assert.NotNull(strMessage);
            Assert.StartsWith(Environment.NewLine + "-----", strMessage);
            Assert.EndsWith("-----" + Environment.NewLine, strMessage);
        }
    }
}
