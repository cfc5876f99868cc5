using System;
using System.Reflection.Emit;
using System.Runtime.InteropServices;

// Calls a C function pointer (a slot of the setup) the way native code does: through
// the pointer itself. (Mono's GetDelegateForFunctionPointer hands back the delegate
// behind a thunk, of the server's own delegate type, instead.)
static class NativeCall
{
    public static T Slot<T>(IntPtr fn) where T : class
    {
        var invoke = typeof(T).GetMethod("Invoke");
        var parameters = Array.ConvertAll(invoke.GetParameters(), p => p.ParameterType);
        var method = new DynamicMethod("call", invoke.ReturnType, parameters, typeof(NativeCall).Module, true);
        var il = method.GetILGenerator();
        for (int i = 0; i < parameters.Length; i++)
            il.Emit(OpCodes.Ldarg, i);
        il.Emit(OpCodes.Ldc_I8, fn.ToInt64());
        il.Emit(OpCodes.Conv_I);
        il.EmitCalli(OpCodes.Calli, CallingConvention.Cdecl, invoke.ReturnType, parameters);
        il.Emit(OpCodes.Ret);
        return (T)(object)method.CreateDelegate(typeof(T));
    }

    // Arrays as LabVIEW hands them: zero-terminated UTF-16 strings, and pointers.
    public static unsafe char** Strings(params string[] strings)
    {
        return (char**)Pointers(Array.ConvertAll(strings, s => s == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(s)));
    }

    public static unsafe void** Pointers(params IntPtr[] pointers)
    {
        IntPtr block = Marshal.AllocHGlobal(IntPtr.Size * Math.Max(1, pointers.Length));
        Marshal.Copy(pointers, 0, block, pointers.Length);
        return (void**)block;
    }
}
