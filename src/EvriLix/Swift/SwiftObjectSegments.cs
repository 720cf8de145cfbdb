/*
 * Represents an object as its ordered list of segment records, with a total size, a byte
 * serialization and value equality. Two instances are equal when they hold equal segments in the
 * same order. The hash code follows the same rule and is computed once, in the constructor.
 */
#region Statements

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Telmeria.Sysatia.Interface;

#endregion

namespace Telmeria.EvriLix.Swift
{
    internal class SwiftObjectSegments : IHash
    {
        public readonly ReadOnlyCollection<SwiftSegmentHash> Segments;
        private readonly int _hashCode;
        private readonly long _size;

        public SwiftObjectSegments(IEnumerable<SwiftSegmentHash> segments)
        {
            // Copying the segments into a list enumerates a lazy source, such as
            // GenerateFromStream, exactly once.
            Segments = new ReadOnlyCollection<SwiftSegmentHash>(segments.ToList());

            // Seeds the hash with the segment count and folds in each segment's hash in order, so
            // reordered segments usually hash differently.
            int result = 391 + Segments.Count;
            foreach (var seg in Segments)
            {
                result = result * 23 + seg.GetHashCode();
            }

            _hashCode = result;
            _size = Segments.Sum(s => s.Length);
        }

        public long Size
        {
            get { return _size; }
        }

        public byte[] Serialize()
        {
            // Concatenates each segment's binary record; SwiftSegmentHash.DeserializeSequence
            // reads the result back.
            return Segments.SelectMany(s => s.Serialize()).ToArray();
        }

        public override bool Equals(object obj)
        {
            return obj is SwiftObjectSegments && InternalEqual(this, (SwiftObjectSegments) obj);
        }

        private static bool InternalEqual(SwiftObjectSegments a, SwiftObjectSegments b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (null == a || null == b || a.Segments.Count != b.Segments.Count)
            {
                return false;
            }

            for (int i = 0; i < a.Segments.Count; ++i)
            {
                if (!a.Segments[i].Equals(b.Segments[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }
    }
}
