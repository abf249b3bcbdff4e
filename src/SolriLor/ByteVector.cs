/*
 * A growable byte sequence on a List<byte>, used for token identifiers, TLV structures, sizes and
 * command buffers. Most mutators change the vector in place, and Append returns the same instance,
 * while the copy constructor gives an independent list. Numbers convert big-endian: FromLong
 * writes the most significant byte first and ToLong reads it back the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolriLor
{
    class ByteVector
    {
        /// <summary>
        /// Emits low bytes first while the value is at least 256, then reverses, so the result is
        /// big-endian with no leading zeros: 300 (0x012C) gives 01 2C and 0 gives a single 00. A
        /// negative value skips the loop and yields one byte holding its low eight bits.
        /// </summary>
        public static ByteVector FromLong(long longValue)
        {
            ByteVector output = new ByteVector();
            while (longValue >= 256)
            {
                output.PushBack((byte)longValue);
                longValue >>= 8;
            }
            output.PushBack((byte)longValue);
            output.Reverse();
            return output;
        }

        public static ByteVector FromLong(long longValue, int minLength)
        {
            ByteVector result = FromLong(longValue);
            if (result.Size() < minLength)
            {
                // Leading zeros come from appending the value to a zero-filled vector, so
                // FromLong(5, 2) gives 00 05; a value already minLength bytes or longer is
                // returned unpadded.
                ByteVector padding = new ByteVector(minLength - result.Size(), 0);
                result = padding.Append(result);
            }
            return result;
        }

        protected List<Byte> Storage;

        public ByteVector()
        {
            Storage = new List<byte>();
        }

        public ByteVector(int initialCapacity)
        {
            Storage = new List<Byte>(initialCapacity);
        }

        public ByteVector(int capacity, Byte defaultValue)
        {
            Storage = new List<Byte>(capacity);
            for (int i = 0; i < capacity; i++)
            {
                Storage.Add(defaultValue);
            }
        }

        public ByteVector(IEnumerable<Byte> bytes)
        {
            Storage = new List<Byte>(bytes);
        }

        public ByteVector(ByteVector copyFrom)
        {
            Storage = new List<Byte>(copyFrom.Storage);
        }

        public int Size()
        {
            return Storage.Count;
        }

        public bool IsEmpty()
        {
            return Size() == 0;
        }

        public Byte Get(int index)
        {
            return Storage[index];
        }

        public int GetUnsigned(int index)
        {
            return Get(index) & 0xFF;
        }

        public Byte Set(int index, Byte value)
        {
            Byte oldValue = Storage[index];
            Storage[index] = value;
            return oldValue;
        }

        public void PushBack(Byte value)
        {
            Storage.Add(value);
        }

        public void PushBack(int intValue)
        {
            Storage.Add((byte)intValue);
        }

        public Byte PopBack()
        {
            // Throws on an empty vector, since index -1 is out of range.
            int index = Storage.Count - 1;
            Byte result = Storage[index];
            Storage.RemoveAt(index);
            return result;
        }

        public int PopBackUnsigned()
        {
            return PopBack() & 0xFF;
        }

        public Byte Back()
        {
            return Get(Size() - 1);
        }

        /// <summary>
        /// Mutates and returns this instance, which is why padding.Append(result) in FromLong
        /// yields the padded value; a null argument adds nothing.
        /// </summary>
        public ByteVector Append(ByteVector vectorToAppend)
        {
            if (null != vectorToAppend)
            {
                Storage.AddRange(vectorToAppend.Storage);
            }

            return this;
        }

        public ByteVector SubVector(int fromIndex, int toIndex)
        {
            // An empty range returns null rather than an empty vector, so callers must rule out
            // fromIndex == toIndex or handle null.
            if (fromIndex >= toIndex)
            {
                return null;
            }
            else
            {
                ByteVector result = new ByteVector(toIndex - fromIndex);
                for (int index = fromIndex; index < toIndex; index++)
                {
                    result.PushBack(Get(index));
                }
                return result;
            }
        }

        public Byte[] ToByteArray()
        {
            return Storage.ToArray();
        }

        override public string ToString()
        {
            return ToString(" ");

        }

        public string ToString(string separator)
        {
            // Each byte prints as two uppercase hex digits, e.g. "3F 00" with the default
            // separator.
            return string.Join(separator, Storage.Select(s => s.ToString("X2")));
        }

        public long ToLong()
        {
            // Reads big-endian: for 01 2C the last byte adds 0x2C * 1 and the first adds 1 * 256,
            // giving 300. After eight bytes the shift overflows to zero, so only the last eight
            // bytes count.
            long result = 0;
            long shift = 1;
            for (int i = Size() - 1; i >= 0; i--)
            {
                result += GetUnsigned(i) * shift;
                shift <<= 8;
            }
            return result;
        }

        /// <summary>
        /// Equality compares contents byte by byte, which makes a separately built 3F 00 vector
        /// compare equal to a path; the hash is taken over the same contents.
        /// </summary>
        override public bool Equals(Object compareTo)
        {
            if (!(compareTo is ByteVector))
            {
                return false;
            }
            ByteVector other = compareTo as ByteVector;
            return Storage.SequenceEqual(other.Storage);
        }

        override public int GetHashCode()
        {
            // Folds the same bytes that Equals compares, so equal vectors hash alike.
            return Storage.Aggregate(17, (hash, value) => hash * 31 + value);
        }

        public void Clear()
        {
            Storage.Clear();
        }

        public Byte CutVectorHead()
        {
            Byte result = Storage[0];
            Storage.RemoveAt(0);
            return result;
        }

        public ByteVector CutVectorHead(int headLength)
        {
            ByteVector result = new ByteVector(Storage.GetRange(0, headLength));
            Storage.RemoveRange(0, headLength);
            return result;
        }

        public void Reverse()
        {
            Storage.Reverse();
        }

        /// <summary>
        /// Removes the first headLength bytes and returns them reversed: on 01 02 03 04 with 2 it
        /// returns 02 01 and leaves 03 04.
        /// </summary>
        public ByteVector CutVectorHeadAndReverse(int headLength)
        {
            ByteVector head = CutVectorHead(headLength);
            head.Reverse();
            return head;
        }

        public void ReverseVectorAndPushBack(ByteVector dataToPush)
        {
            // Reverses a copy, so the caller's vector keeps its order.
            ByteVector reverseDataToPush = new ByteVector(dataToPush);
            reverseDataToPush.Reverse();
            Append(reverseDataToPush);
        }
    }
}
