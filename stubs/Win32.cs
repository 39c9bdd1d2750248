// Stand-in for the Windows kernel functions that SharedMemorySupport calls, which Linux lacks.
// It serves both ends of a shared-memory link inside one process: named mutexes, semaphores,
// events and file mappings live in a table of this process, and a wait blocks until another thread
// signals or the time runs out. It does not reach other processes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Till.Browser.Connector
{
    public static unsafe class Win32
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_DESCRIPTOR
        {
            public byte Revision;
            public byte Sbz1;
            public short Control;
            public IntPtr Owner;
            public IntPtr Group;
            public IntPtr Sacl;
            public IntPtr Dacl;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        public enum FileMapProtection : uint
        {
            PageReadWrite = 0x04
        }

        [Flags]
        public enum FileMapAccess : uint
        {
            FileMapWrite = 0x02,
            FileMapRead = 0x04
        }

        private const int ERROR_ALREADY_EXISTS = 183;
        private const uint WAIT_OBJECT_0 = 0;
        private const uint WAIT_TIMEOUT = 258;
        private const uint WAIT_FAILED = 0xFFFFFFFF;

        /// <summary>
        /// Guards every object; a change that may let a waiter go on wakes all waiters.
        /// </summary>
        private static readonly object sync = new object();
        private static readonly Dictionary<string, KernelObject> namedObjects = new Dictionary<string, KernelObject>();
        private static readonly Dictionary<IntPtr, KernelObject> openHandles = new Dictionary<IntPtr, KernelObject>();
        private static long lastHandle;

        private abstract class KernelObject
        {
            public string Name;
            public int HandleCount;

            public virtual bool canTake()
            {
                return false;
            }

            public virtual void take()
            {
            }

            public virtual void destroy()
            {
            }
        }

        private class MutexObject : KernelObject
        {
            public Thread Owner;
            public int Count;

            public override bool canTake()
            {
                return this.Owner == null || this.Owner == Thread.CurrentThread;
            }

            public override void take()
            {
                this.Owner = Thread.CurrentThread;
                this.Count++;
            }
        }

        private class SemaphoreObject : KernelObject
        {
            public int Count;
            public int Maximum;

            public override bool canTake()
            {
                return this.Count > 0;
            }

            public override void take()
            {
                this.Count--;
            }
        }

        private class EventObject : KernelObject
        {
            public bool ManualReset;
            public bool Signaled;

            public override bool canTake()
            {
                return this.Signaled;
            }

            public override void take()
            {
                this.Signaled = this.ManualReset;
            }
        }

        private class MappingObject : KernelObject
        {
            public byte* View;

            public override void destroy()
            {
                NativeMemory.Free(this.View);
            }
        }

        public static bool InitializeSecurityDescriptor(out SECURITY_DESCRIPTOR securityDescriptor, uint revision)
        {
            securityDescriptor = new SECURITY_DESCRIPTOR { Revision = (byte)revision };
            return true;
        }

        /// <summary>
        /// In this code the call only returns true and leaves the descriptor unchanged, whereas
        /// Windows sets the given DACL in it.
        /// </summary>
        public static bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR securityDescriptor, bool daclPresent, IntPtr dacl, bool daclDefaulted)
        {
            return true;
        }

        public static IntPtr CreateMutex(IntPtr mutexAttributes, bool initialOwner, string name)
        {
            return create(name, () => initialOwner
                ? new MutexObject { Owner = Thread.CurrentThread, Count = 1 }
                : new MutexObject());
        }

        public static IntPtr CreateSemaphore(ref SECURITY_ATTRIBUTES semaphoreAttributes, int initialCount, int maximumCount, string name)
        {
            return create(name, () => new SemaphoreObject { Count = initialCount, Maximum = maximumCount });
        }

        public static IntPtr CreateEvent(ref SECURITY_ATTRIBUTES eventAttributes, bool manualReset, bool initialState, string name)
        {
            return create(name, () => new EventObject { ManualReset = manualReset, Signaled = initialState });
        }

        /// <summary>
        /// Only a mapping backed by no file (hFile -1) is served: a zeroed block of the given size.
        /// </summary>
        public static IntPtr CreateFileMapping(IntPtr hFile, ref SECURITY_ATTRIBUTES fileMappingAttributes, FileMapProtection protect, uint maximumSizeHigh, uint maximumSizeLow, string name)
        {
            // hFile, the protection and the attributes are ignored here, so the block is always
            // plain read-write memory; Windows maps the given file when the handle is not -1.
            var size = ((ulong)maximumSizeHigh << 32) | maximumSizeLow;
            return create(name, () => new MappingObject { View = (byte*)NativeMemory.AllocZeroed((nuint)size) });
        }

        /// <summary>
        /// Every view of a mapping is its whole block; the block lives until the mapping's last
        /// handle is closed.
        /// </summary>
        public static IntPtr MapViewOfFile(IntPtr fileMappingObject, FileMapAccess desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, uint numberOfBytesToMap)
        {
            // The access, offset and size are ignored here, and the view always starts at the
            // block's first byte; Windows maps from the requested offset.
            lock (sync)
            {
                var mapping = find<MappingObject>(fileMappingObject);
                return mapping == null ? IntPtr.Zero : new IntPtr(mapping.View);
            }
        }

        public static bool UnmapViewOfFile(IntPtr baseAddress)
        {
            // Here any address returns true, while Windows fails for an address that is not the
            // base of a mapped view.
            return true;
        }

        public static void CopyMemory(IntPtr destination, IntPtr source, uint length)
        {
            Buffer.MemoryCopy(source.ToPointer(), destination.ToPointer(), length, length);
        }

        public static bool CloseHandle(IntPtr handle)
        {
            lock (sync)
            {
                KernelObject kernelObject;
                if (!openHandles.Remove(handle, out kernelObject))
                {
                    return false;
                }
                if (--kernelObject.HandleCount == 0)
                {
                    if (kernelObject.Name != null)
                    {
                        namedObjects.Remove(kernelObject.Name);
                    }
                    kernelObject.destroy();
                }
                return true;
            }
        }

        public static uint WaitForSingleObject(IntPtr handle, uint milliseconds)
        {
            return WaitForMultipleObjects(1, new IntPtr[] { handle }, true, milliseconds);
        }

        /// <summary>
        /// Takes all the objects at once or none (SharedMemorySupport always waits for all of
        /// them): 0 when they were taken, 258 when the time ran out, 0xFFFFFFFF for a handle that
        /// is not open.
        /// </summary>
        public static uint WaitForMultipleObjects(uint count, IntPtr[] handles, bool waitAll, uint milliseconds)
        {
            // With waitAll false this still waits for every object, while Windows returns on the
            // first signalled one with WAIT_OBJECT_0 plus its index. INFINITE (0xFFFFFFFF) becomes
            // a deadline of about 49 days here, while Windows never times out.
            var deadline = Environment.TickCount64 + milliseconds;
            lock (sync)
            {
                while (true)
                {
                    var objects = new KernelObject[count];
                    for (var i = 0; i < count; i++)
                    {
                        if (!openHandles.TryGetValue(handles[i], out objects[i]))
                        {
                            return WAIT_FAILED;
                        }
                    }
                    if (objects.All(kernelObject => kernelObject.canTake()))
                    {
                        foreach (var kernelObject in objects)
                        {
                            kernelObject.take();
                        }
                        return WAIT_OBJECT_0;
                    }
                    var remaining = deadline - Environment.TickCount64;
                    if (remaining <= 0)
                    {
                        return WAIT_TIMEOUT;
                    }
                    Monitor.Wait(sync, (int)Math.Min(remaining, int.MaxValue));
                }
            }
        }

        public static bool ReleaseMutex(IntPtr handle)
        {
            lock (sync)
            {
                var mutex = find<MutexObject>(handle);
                if (mutex == null || mutex.Owner != Thread.CurrentThread)
                {
                    return false;
                }
                if (--mutex.Count == 0)
                {
                    mutex.Owner = null;
                    Monitor.PulseAll(sync);
                }
                return true;
            }
        }

        /// <summary>
        /// previousCount is never written here, while Windows stores the earlier count there when
        /// the pointer is not null.
        /// </summary>
        public static bool ReleaseSemaphore(IntPtr handle, int releaseCount, IntPtr previousCount)
        {
            lock (sync)
            {
                var semaphore = find<SemaphoreObject>(handle);
                if (semaphore == null || semaphore.Count + releaseCount > semaphore.Maximum)
                {
                    return false;
                }
                semaphore.Count += releaseCount;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        public static bool SetEvent(IntPtr handle)
        {
            return setSignaled(handle, true);
        }

        public static bool ResetEvent(IntPtr handle)
        {
            return setSignaled(handle, false);
        }

        private static bool setSignaled(IntPtr handle, bool signaled)
        {
            lock (sync)
            {
                var anEvent = find<EventObject>(handle);
                if (anEvent == null)
                {
                    return false;
                }
                anEvent.Signaled = signaled;
                Monitor.PulseAll(sync);
                return true;
            }
        }

        /// <summary>
        /// A name that is already open gives a new handle to the same object and error 183; a new
        /// object leaves error 0.
        /// </summary>
        private static IntPtr create(string name, Func<KernelObject> make)
        {
            // If the name belongs to an object of another kind, this returns a handle to that
            // object, while Windows fails the call with ERROR_INVALID_HANDLE.
            lock (sync)
            {
                KernelObject kernelObject;
                var lastError = 0;
                if (name != null && namedObjects.TryGetValue(name, out kernelObject))
                {
                    lastError = ERROR_ALREADY_EXISTS;
                }
                else
                {
                    kernelObject = make();
                    kernelObject.Name = name;
                    if (name != null)
                    {
                        namedObjects[name] = kernelObject;
                    }
                }
                kernelObject.HandleCount++;
                var handle = new IntPtr(++lastHandle);
                openHandles[handle] = kernelObject;
                Marshal.SetLastPInvokeError(lastError);
                return handle;
            }
        }

        private static T find<T>(IntPtr handle) where T : KernelObject
        {
            KernelObject kernelObject;
            openHandles.TryGetValue(handle, out kernelObject);
            return kernelObject as T;
        }
    }
}
