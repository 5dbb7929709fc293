/*
 * Checks that managers and segments are tracked in static lists of weak references per element
 * type, and that managers carry identities: distinct Uids, a child's ParentUid equal to its root's
 * Uid, -1 for a root, and a StackTrace naming the creating test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Common.MemoryManager;
using Xunit;

namespace MemoryManager.Tests
{
    public class RegistryTests
    {
        /// <summary>
        /// Matches by identity under a lock on the list; a collected target reads as null and never
        /// matches.
        /// </summary>
        private static bool Holds(List<WeakReference> list, object target)
        {
            lock (list)
            {
                return list.Any(reference => ReferenceEquals(reference.Target, target));
            }
        }

        [Fact]
        public void ManagersAndSegments_AreRegisteredWithTheirUids()
        {
            ArrayManager<float> root = new ArrayManager<float>(new float[100], 50);
            ArrayManager<float> child = root.GetArrayManager();
            ArraySegmentEx<float> rootSegment = root.GetSegment(10);
            ArraySegmentEx<float> childSegment = child.GetSegment(10);

            Assert.True(Holds(ArrayManager<float>.AllManagers, root));
            Assert.True(Holds(ArrayManager<float>.AllManagers, child));
            Assert.True(Holds(ArraySegmentEx<float>.AllSegments, rootSegment));
            Assert.True(Holds(ArraySegmentEx<float>.AllSegments, childSegment));
            Assert.NotEqual(root.Uid, child.Uid);
            Assert.Equal(root.Uid, child.ParentUid);
            Assert.Equal(-1, root.ParentUid);
            Assert.Contains(nameof(ManagersAndSegments_AreRegisteredWithTheirUids), root.StackTrace);
        }
    }
}
