/*
 * Provides shared test helpers. A licence provider keeps volumes in a dictionary and logs each
 * booking. Settings rewrites the scheduler's machine-wide registry key, and reflection helpers
 * reach non-public instance fields and methods. Other helpers poll a condition, build documents
 * and projects, and serialise values to temporary XML files. Test parallelisation is disabled for
 * the assembly, so tests cannot overwrite each other's registry settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Galtarix.Cascade.Project;
using Galtarix.Cascade.XDoc;
using Galtarix.Mailroom.Application;
using Galtarix.Mailroom.Licensing;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galtarix.Tests
{
    /// <summary>A licence provider whose volumes the test sets; it records every booking.</summary>
    public class TestLicenseProvider : ILicenseProvider
    {
        /// <summary>
        /// Keyed by licence id; GetVolume and UseVolumeLicense throw KeyNotFoundException for an id
        /// the test never added.
        /// </summary>
        public readonly Dictionary<int, long> Volumes = new Dictionary<int, long>();
        public readonly List<KeyValuePair<int, long>> Bookings = new List<KeyValuePair<int, long>>();

        public bool IsEvaluationMode() { return false; }
        public bool VolumeLicenseExists(int id) { return Volumes.ContainsKey(id); }
        public long GetVolume(int id) { return Volumes[id]; }

        public long UseVolumeLicense(int id, long count)
        {
            // The booking is logged before the lookup, so a booking for an unknown id is recorded
            // even though the next line throws.
            Bookings.Add(new KeyValuePair<int, long>(id, count));
            // Returns the remaining volume: 10 minus a booking of 3 gives 7. Nothing stops it
            // going below zero, so 2 minus 5 gives -3.
            return Volumes[id] -= count;
        }
    }

    public static class TestSupport
    {
        /// <summary>A path whose start fails at once, so no test waits on a process handshake.</summary>
        public const string MissingProgram = "/nonexistent/ExtractionProcess.exe";

        /// <summary>Writes the scheduler's settings anew: the extraction process beside the tests, and the values given.</summary>
        public static void Settings(params object[] nameValuePairs)
        {
            // Passing false means a missing key raises no error, and deleting first clears values
            // left by an earlier test.
            Registry.LocalMachine.DeleteSubKeyTree(Configuration.RegistryKeyPath, false);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Configuration.RegistryKeyPath))
            {
                key.SetValue("ExtractionProcessFilePath", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExtractionProcess.exe"));
                // Arguments alternate name and value, so Settings("A", 1, "B", "x") sets A to 1
                // and B to "x". A pair named ExtractionProcessFilePath replaces the default
                // written above.
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    key.SetValue((string)nameValuePairs[i], nameValuePairs[i + 1]);
                }
            }
        }

        /// <summary>
        /// GetField with these flags finds only fields declared on the runtime type itself, not
        /// private fields of its base classes.
        /// </summary>
        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Invoke wraps any exception the method throws in a TargetInvocationException.
            return target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }

        /// <summary>
        /// Returns true as soon as the condition holds, even on the first check with no sleep.
        /// Otherwise it checks every 100 ms and returns false once the time limit has passed.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public static CscXDocument Document(params int[][] paidLicensesOfPages)
        {
            var document = new CscXDocument();
            // Each inner array becomes one page, so Document(new[] { 1 }, new int[0]) gives two
            // pages: the first lists licence 1 and the second lists none.
            foreach (int[] paid in paidLicensesOfPages)
            {
                var page = new CscCDocPage();
                page.PayedLicenses.AddRange(paid);
                document.CDoc.Pages.Items.Add(page);
            }
            return document;
        }

        public static string Save<T>(T value)
        {
            // GetTempFileName creates an empty file that File.Create then truncates. The caller
            // owns the returned file and must delete it.
            string fileName = Path.GetTempFileName();
            using (var stream = File.Create(fileName))
            {
                new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(stream, value);
            }
            return fileName;
        }

        public static CscProject Project()
        {
            var project = new CscProject();
            project.BaseClasses.Items.Add(new CscClass { Fields = { "Amount", "Date" } });
            return project;
        }
    }
}
