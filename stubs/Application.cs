// Stand-in for the host application's API (not the real host): the application with its options,
// configuration and write window.
using System;
using System.Globalization;

namespace Vector.CANalyzer
{
    public enum BusType { BUS_LIN }

    public interface IApplication
    {
        Options Options { get; }
        Configuration Configuration { get; }
        IWriteWindow WriteWindow { get; }
        void ShowHelp(int topicId);
    }

    public class Options
    {
        public bool HexadecimalNumberDisplay { get; set; }
        public bool IsRealMode { get; set; } = true;
    }

    public class Configuration
    {
        public int LinChannelCount { get; set; }

        public int GetChannels(BusType busType)
        {
            return LinChannelCount;
        }
    }

    public interface IWriteWindow
    {
        enum EDisplayVerboseLevel { verboseLevelHigh }
        enum ESink { eToString }
        enum ESeverity { eExclamantion }

        void Write(EDisplayVerboseLevel verboseLevel, ESink sink, ESeverity severity, string text, params object[] args);
    }

    /// <summary>
    /// Prints each line it is given to standard output.
    /// </summary>
    public class WriteWindow : IWriteWindow
    {
        public void Write(IWriteWindow.EDisplayVerboseLevel verboseLevel, IWriteWindow.ESink sink, IWriteWindow.ESeverity severity, string text, params object[] args)
        {
            Console.WriteLine("Write window: " + string.Format(CultureInfo.InvariantCulture, text, args));
        }
    }
}
