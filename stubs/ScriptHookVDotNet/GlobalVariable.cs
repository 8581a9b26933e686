// Stand-in for the game's script host (ScriptHookVDotNet): the script globals are real memory,
// 8 bytes a global, so that MemoryAddress can be read with Marshal like the game's.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace GTA {
    public struct GlobalVariable {
        private static readonly long[] Memory = new long[1 << 22];
        private static readonly IntPtr Base = GCHandle.Alloc(Memory, GCHandleType.Pinned).AddrOfPinnedObject();

        private readonly int _index;

        private GlobalVariable(int index) { _index = index; }

        public static GlobalVariable Get(int index) {
            if (index < 0 || index >= Memory.Length) throw new ArgumentOutOfRangeException(nameof(index));
            return new GlobalVariable(index);
        }

        public IntPtr MemoryAddress => Base + _index * 8;

        public T Read<T>() where T : struct => Marshal.PtrToStructure<T>(MemoryAddress);

        public void Write(int value) => Marshal.WriteInt32(MemoryAddress, value);

        // Writes at most maxSize - 1 bytes and fills the rest of the field with NULs.
        public void WriteString(string value, int maxSize) {
            byte[] field = new byte[maxSize];
            byte[] text = Encoding.UTF8.GetBytes(value);
            Array.Copy(text, field, Math.Min(text.Length, maxSize - 1));
            Marshal.Copy(field, 0, MemoryAddress, maxSize);
        }
    }
}
