/*
 * Runs the PrimAlign program end to end. Each test writes two tab-separated networks and a
 * similarity file into a temporary directory, calls the program's entry point with those paths
 * plus any extra arguments, and captures console output. It then reads the output file back as a
 * set of "first-second" pairs. Most scenarios are repeated under a comma-decimal culture, so the
 * results must not depend on the machine's number format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace PrimAlign.Tests
{
    public class ProgramTests
    {
        /* Two path networks a-b-c-d and w-x-y-z, matched end to end, with one weak cross pair a-z */

        const string Net1 = "a\tb\nb\tc\nc\td\n";
        const string Net2 = "w\tx\nx\ty\ny\tz\n";
        /// <summary>
        /// Each line is two node names and a score.
        /// </summary>
        const string Sim = "a\tw\t1\nb\tx\t1\nc\ty\t1\nd\tz\t1\na\tz\t0.1\n";

        /// <summary>
        /// xUnit builds a new instance for every test, so this initializer gives each test its own
        /// directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("primalign").FullName;

        string Run(string net1, string net2, string sim, params string[] extra)
        {
            File.WriteAllText(Path.Combine(dir, "net1.txt"), net1);
            File.WriteAllText(Path.Combine(dir, "net2.txt"), net2);
            File.WriteAllText(Path.Combine(dir, "sim.txt"), sim);
            // The four fixed paths come first, so any extra argument lands in the optional
            // threshold position.
            var args = new[] { "net1.txt", "net2.txt", "sim.txt", "out.txt" }.Select(n => Path.Combine(dir, n)).Concat(extra).ToArray();

            var console = Console.Out;
            var output = new StringWriter();
            // Console.Out is replaced for the whole process, so the finally block must restore it
            // even if the program throws.
            Console.SetOut(output);
            try
            {
                // The entry point is static, so the target is null, and its string array is
                // wrapped as the single argument.
                Assembly.Load("PrimAlign").EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /* Runs as on a machine whose locale writes decimals with a comma */

        void InCommaLocale(Action run)
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                run();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        HashSet<string> Pairs()
        {
            // Only the first two columns are kept, and as a set the line order does not matter.
            return File.ReadAllLines(Path.Combine(dir, "out.txt")).Select(n => n.Split('\t')).Select(n => n[0] + "-" + n[1]).ToHashSet();
        }

        [Fact]
        public void AlignWritesPairsAtDefaultThreshold()
        {
            Assert.Contains("Delta: ", Run(Net1, Net2, Sim));
            Assert.Equal(new HashSet<string> { "a-w", "b-x", "c-y", "d-z" }, Pairs());

            InCommaLocale(() => Run(Net1, Net2, Sim));
            Assert.Equal(new HashSet<string> { "a-w", "b-x", "c-y", "d-z" }, Pairs());
        }

        [Fact]
        public void ThresholdArgumentReplacesDefault()
        {
            Run(Net1, Net2, Sim, "2");
            Assert.Equal(new HashSet<string> { "b-x", "c-y" }, Pairs());

            InCommaLocale(() => Run(Net1, Net2, Sim, "2.5"));
            Assert.Equal(new HashSet<string> { "b-x", "c-y" }, Pairs());
        }

        [Fact]
        public void EdgeWeightsChangeWhichPairsPass()
        {
            Run("a\tb\t5\nb\tc\nc\td\n", "w\tx\t5\nx\ty\ny\tz\n", Sim, "2");
            Assert.Equal(new HashSet<string> { "a-w", "b-x" }, Pairs());

            // With the first edges weighted 0.5, only c-y is expected to pass the threshold.
            InCommaLocale(() => Run("a\tb\t0.5\nb\tc\nc\td\n", "w\tx\t0.5\nx\ty\ny\tz\n", Sim, "2.5"));
            Assert.Equal(new HashSet<string> { "c-y" }, Pairs());
        }

        [Fact]
        public void WrongCallPrintsUsage()
        {
            // "x" sits in the threshold position but is not a number, and the expected result is
            // the usage text.
            string run = Run(Net1, Net2, Sim, "x");

            Assert.Contains("Run the program as:  PrimAlign.exe (net1-file) (net2-file) (sim-file) (output-file) [score-threshold]", run);
            Assert.Contains("See README.txt", run);
        }
    }
}
