using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Obnerix.ComputeV1 {
    /// <summary>
    /// P/Invoke binding to the OpenCL C API. On Mono the app's config maps OpenCL.dll to
    /// libOpenCL.so.1.
    /// </summary>
    internal static class OpenClNative {
        /// <summary>
        /// Mono's app config maps this Windows library name to libOpenCL.so.1, so the name has to
        /// stay as written.
        /// </summary>
        const string Library = "OpenCL.dll";

        [DllImport(Library)] internal static extern int clGetPlatformIDs(uint numEntries, IntPtr[] platforms, out uint numPlatforms);
        [DllImport(Library)] internal static extern int clGetDeviceIDs(IntPtr platform, ulong deviceType, uint numEntries, IntPtr[] devices, out uint numDevices);
        [DllImport(Library)] static extern int clGetPlatformInfo(IntPtr platform, uint paramName, UIntPtr paramValueSize, byte[] paramValue, out UIntPtr paramValueSizeRet);
        [DllImport(Library)] static extern int clGetDeviceInfo(IntPtr device, uint paramName, UIntPtr paramValueSize, byte[] paramValue, out UIntPtr paramValueSizeRet);
        [DllImport(Library)] internal static extern IntPtr clCreateContext(IntPtr properties, uint numDevices, IntPtr[] devices, IntPtr notify, IntPtr userData, out int errcode);
        [DllImport(Library)] internal static extern IntPtr clCreateCommandQueue(IntPtr context, IntPtr device, ulong properties, out int errcode);
        [DllImport(Library)] internal static extern IntPtr clCreateProgramWithSource(IntPtr context, uint count, IntPtr[] strings, UIntPtr[] lengths, out int errcode);
        [DllImport(Library)] internal static extern int clBuildProgram(IntPtr program, uint numDevices, IntPtr[] devices, [MarshalAs(UnmanagedType.LPStr)] string options, IntPtr notify, IntPtr userData);
        [DllImport(Library)] internal static extern int clGetProgramBuildInfo(IntPtr program, IntPtr device, uint paramName, UIntPtr paramValueSize, byte[] paramValue, out UIntPtr paramValueSizeRet);
        [DllImport(Library)] internal static extern IntPtr clCreateKernel(IntPtr program, [MarshalAs(UnmanagedType.LPStr)] string kernelName, out int errcode);
        /// <summary>
        /// The clSetKernelArg overloads differ only in the type passed by ref. The size argument
        /// given with each must match that type's width.
        /// </summary>
        [DllImport(Library)] static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref IntPtr value);
        [DllImport(Library)] static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref uint value);
        [DllImport(Library)] static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref int value);
        [DllImport(Library)] static extern int clSetKernelArg(IntPtr kernel, uint index, UIntPtr size, ref float value);
        [DllImport(Library)] internal static extern IntPtr clCreateBuffer(IntPtr context, ulong flags, UIntPtr size, IntPtr hostPtr, out int errcode);
        [DllImport(Library)] internal static extern int clEnqueueNDRangeKernel(IntPtr queue, IntPtr kernel, uint workDim, IntPtr globalWorkOffset, UIntPtr[] globalWorkSize, IntPtr localWorkSize, uint numEvents, IntPtr waitList, IntPtr evt);
        [DllImport(Library)] internal static extern int clEnqueueReadBuffer(IntPtr queue, IntPtr buffer, uint blocking, UIntPtr offset, UIntPtr size, byte[] ptr, uint numEvents, IntPtr waitList, IntPtr evt);
        [DllImport(Library)] internal static extern int clFinish(IntPtr queue);
        [DllImport(Library)] internal static extern int clReleaseMemObject(IntPtr memory);
        [DllImport(Library)] internal static extern int clReleaseKernel(IntPtr kernel);
        [DllImport(Library)] internal static extern int clReleaseProgram(IntPtr program);
        [DllImport(Library)] internal static extern int clReleaseCommandQueue(IntPtr queue);
        [DllImport(Library)] internal static extern int clReleaseContext(IntPtr context);

        /// <summary>
        /// Any status other than CL_SUCCESS (0) throws, naming the call that failed.
        /// </summary>
        internal static void Check(int status, string what) {
            if (status != 0) throw new InvalidOperationException(what + " failed with OpenCL error " + status + ".");
        }

        /// <summary>
        /// One delegate shape lets Query serve both the platform and device info calls.
        /// </summary>
        delegate int InfoQuery(UIntPtr size, byte[] value, out UIntPtr sizeRet);

        /// <summary>
        /// Asks for the size first, then fills a buffer of that size. A failed query gives an empty
        /// array instead of an error.
        /// </summary>
        static byte[] Query(InfoQuery query) {
            UIntPtr size;
            // The first call passes a zero size and a null buffer, which only asks how many bytes
            // the value needs.
            if (query(UIntPtr.Zero, null, out size) != 0) return new byte[0];
            byte[] value = new byte[(int)size.ToUInt64()];
            // A zero-length value skips the second call. The second call reuses size for its out
            // parameter, so the array length is what is returned.
            if (value.Length == 0 || query(size, value, out size) != 0) return new byte[0];
            return value;
        }

        /// <summary>
        /// Info strings are null-terminated, so the trailing zero bytes are trimmed.
        /// </summary>
        static string Text(byte[] value) { return Encoding.UTF8.GetString(value).TrimEnd('\0'); }

        internal static string PlatformString(IntPtr platform, uint param) {
            return Text(Query((UIntPtr s, byte[] v, out UIntPtr r) => clGetPlatformInfo(platform, param, s, v, out r)));
        }
        internal static string DeviceString(IntPtr device, uint param) { return Text(DeviceBytes(device, param)); }
        internal static byte[] DeviceBytes(IntPtr device, uint param) {
            return Query((UIntPtr s, byte[] v, out UIntPtr r) => clGetDeviceInfo(device, param, s, v, out r));
        }

        /// <summary>
        /// A cl_mem handle is pointer-sized: 8 bytes in a 64-bit process, 4 in a 32-bit one.
        /// </summary>
        internal static void Mem(IntPtr kernel, uint index, IntPtr memory) { Check(clSetKernelArg(kernel, index, (UIntPtr)(ulong)IntPtr.Size, ref memory), "Kernel argument " + index); }
        /// <summary>
        /// cl_uint, cl_int and cl_float are all 4 bytes wide, hence the fixed size here and below.
        /// </summary>
        internal static void UInt(IntPtr kernel, uint index, uint value) { Check(clSetKernelArg(kernel, index, (UIntPtr)4UL, ref value), "Kernel argument " + index); }
        internal static void Int(IntPtr kernel, uint index, int value) { Check(clSetKernelArg(kernel, index, (UIntPtr)4UL, ref value), "Kernel argument " + index); }
        internal static void Float(IntPtr kernel, uint index, float value) { Check(clSetKernelArg(kernel, index, (UIntPtr)4UL, ref value), "Kernel argument " + index); }
    }
}
