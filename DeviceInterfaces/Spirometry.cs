/*
 * A spirometry session that holds a list of SpirometryTest results, picks the best pre and post
 * test on demand, and serialises itself. BestPreTest and BestPostTest recompute their cached
 * answers only when the sorted list of test dates differs from the last fingerprint, and reading
 * them sorts SpirometryTests in place. State depends on the best post test, and ToBinary appends
 * the sorted tests after the base Test bytes.
 */
using MiraRen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceInterfaces {
    public abstract class Spirometry : Test {
        #region Support for Best___Test properties
        private SpirometryTest _BestPreTest;
        private SpirometryTest _BestPostTest;
        /// <summary>
        /// Fingerprint of the last seen test dates. It starts empty, which matches an empty test
        /// list, so the cached best tests stay null until tests are added.
        /// </summary>
        private byte[] _UpdateTestProperties_TestDates = new byte[0];
        /// <summary>
        /// Sorts the public list in place, then writes each test's TestDate ticks as 8 bytes. Only
        /// dates and count shape the fingerprint, so changing a test's position or comparison value
        /// alone does not trigger a recompute.
        /// </summary>
        private byte[] _UpdateTestProperties_GenerateTestDates() {
            using(var ms = new MemoryStream()) {
                using(var writer = new BinaryWriter(ms)) {
                    SpirometryTests.Sort();
                    for(var i = 0; i < SpirometryTests.Count; i++) {
                        writer.Write(SpirometryTests[i].TestDate.Ticks);
                    }

                    return ms.ToArray();
                }
            }
        }
        private bool _UpdateTestProperties_HasSpirometryTestsChanged() {
            var newTestDates = _UpdateTestProperties_GenerateTestDates();
            var changed = !_UpdateTestProperties_TestDates.SequenceEqual(newTestDates);
            if(changed)
                _UpdateTestProperties_TestDates = newTestDates;
            return changed;
        }

        private static bool _UpdateTestProperties_IsPreTest(SpirometryTest test) {
            if(test == null)
                throw new ArgumentNullException("test");
            return test.Position == SpirometryTestPositionEnum.Pre;
        }
        private static bool _UpdateTestProperties_IsPostTest(SpirometryTest test) {
            if(test == null)
                throw new ArgumentNullException("test");
            return test.Position == SpirometryTestPositionEnum.Post;
        }

        /// <summary>
        /// The higher ComparisonValue wins. On a tie the later TestDate wins, and on equal dates
        /// lhs is kept. Example: values 3.1 and 3.4 pick the 3.4 test, and two 3.4 tests pick the
        /// later one.
        /// </summary>
        private static SpirometryTest _UpdateTestProperties_GetBetterTest(SpirometryTest lhs, SpirometryTest rhs) {
            if(lhs == null)
                throw new ArgumentNullException("lhs");
            if(rhs == null)
                throw new ArgumentNullException("rhs");

            if(lhs.ComparisonValue == rhs.ComparisonValue) {
                if(lhs.TestDate < rhs.TestDate)
                    return rhs;
                else
                    return lhs;
            } else {
                if(lhs.ComparisonValue < rhs.ComparisonValue)
                    return rhs;
                else
                    return lhs;
            }
        }

        /// <summary>
        /// Refreshes both cached best tests together whenever the fingerprint changes.
        /// </summary>
        private void UpdateTestProperties() {
            //bail if no new changes
            if(!_UpdateTestProperties_HasSpirometryTestsChanged())
                return;

            //find pre tests
            var preTests = SpirometryTests.FindAll(_UpdateTestProperties_IsPreTest);
            var postTests = SpirometryTests.FindAll(_UpdateTestProperties_IsPostTest);

            //compute _BestPreTest
            if(preTests.Count == 0)
                _BestPreTest = null;
            else if(preTests.Count == 1)
                _BestPreTest = preTests[0];
            else
                _BestPreTest = preTests.Aggregate(_UpdateTestProperties_GetBetterTest);

            // Aggregate throws on an empty list, so an empty set is turned into null before it is
            // reached.
            if(postTests.Count == 0)
                _BestPostTest = null;
            else if(postTests.Count == 1)
                _BestPostTest = postTests[0];
            else
                _BestPostTest = postTests.Aggregate(_UpdateTestProperties_GetBetterTest);
        }
        #endregion

        /// <summary>
        /// Reading this property can reorder SpirometryTests, because the refresh sorts the list.
        /// </summary>
        public SpirometryTest BestPreTest {
            get {
                UpdateTestProperties();
                return _BestPreTest;
            }
        }
        public SpirometryTest BestPostTest {
            get {
                UpdateTestProperties();
                return _BestPostTest;
            }
        }

        /// <summary>
        /// Factory that links the new test to this session without adding it to SpirometryTests.
        /// Subclasses can override it to return their own test type, which the binary overload then
        /// populates.
        /// </summary>
        public virtual SpirometryTest CreateSpirometryTest() {
            return new SpirometryTest { Session = this };
        }
        public SpirometryTest CreateSpirometryTest(byte[] binary) {
            var result = CreateSpirometryTest();
            result.PopulateFromBinary(binary);
            return result;
        }

        public List<SpirometryTest> SpirometryTests = new List<SpirometryTest>();
        public override StateEnum State {
            get {
                // No tests, or no "pdf" entry in DataFiles, means NotDone. Otherwise a post test
                // means Done, and pre tests alone mean LikelyNotDone.
                if(SpirometryTests.Count == 0 || !DataFiles.TryGetValue("pdf", out var pdf))
                    return StateEnum.NotDone;
                if(BestPostTest != null)
                    return StateEnum.Done;
                return StateEnum.LikelyNotDone;
            }
        }

        public override TestTypeEnum TestType {
            get { return TestTypeEnum.Spirometry; }
        }

        /// <summary>
        /// Writes the base Test bytes, then the tests in sorted order, each as its own blob.
        /// </summary>
        protected sealed override byte[] ToBinary() {
            byte[] result;
            using(var ms = new MemoryStream()) {
                using(var blob = new BlobWriter(BlobWriter.BlobEncoding.Spirometry, ms, System.Text.Encoding.UTF8, false)) {
                    blob.Write(base.ToBinary());

                    SpirometryTests.Sort();

                    // The count is stored in a single byte, so more than 255 tests wrap around,
                    // for example 256 is written as 0.
                    blob.Write((byte)SpirometryTests.Count);
                    for(var i = 0; i < SpirometryTests.Count; i++) {
                        blob.Write(SpirometryTests[i].ToBinary());
                    }
                    result = ms.ToArray();
                }
            }
            return result;
        }
    }
}
