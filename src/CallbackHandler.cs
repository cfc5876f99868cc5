/*
 * Generates, at run time, a delegate of any requested type whose body packs its arguments into an
 * object array and passes them, with fixed registration values, to CallLabView on a new
 * CallbackHandler. CallLabView hands the array to the native event callback and converts the
 * answer to the delegate's return type. The generated code then copies array slots back into
 * by-ref arguments and unboxes or casts the result. Each delegate is bound to the VeppDisposer
 * that VeppMap.Add returns for the VI reference.
 */
#pragma warning disable 1591

using System;
using System.Reflection.Emit;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    public sealed class CallbackHandler
    {
        /// <summary>
        /// Cached void type used to decide whether the generated method returns a value.
        /// </summary>
        private static Type m_typeVoid = typeof(void);
        
        /// <summary>
        /// Returns a delegate of handlerType for a method with parameterTypes and returnType;
        /// lvCbkInfo is read only here and its values become constants in the emitted code, so
        /// later changes to the struct do not reach the delegate.
        /// </summary>
        public static Delegate CreateCallbackHandlerDelegate
        (
            Type         handlerType,
            string     methodName,
            Type[]     parameterTypes,
            Type         returnType,
            ref CallbackInfo lvCbkInfo
        )
        {
            // Custom constructor must be non-null and public.
            ConstructorInfo cbkInfoCtor = typeof(CallbackInfo).GetConstructor(
                new Type[] { 
                    typeof(IntPtr), typeof(IntPtr), typeof(IntPtr), typeof(int), typeof(int) 
                    });
            // The emitted code creates a CallbackHandler with Newobj, so a public parameterless
            // constructor is required; without one an internal error is raised before any code is
            // generated.
            ConstructorInfo ctor = typeof(CallbackHandler).GetConstructor(Type.EmptyTypes);
            if(ctor == null || !ctor.IsPublic) {
                throw new DNError(DNErrorCode.ErrInternalCSharp);
            }

            // Looked up by exact signature; the emitted code calls it with the callback info, the
            // argument array and the return type.
            MethodInfo callLVMethod = typeof(CallbackHandler).GetMethod("CallLabView",
                new Type[]{typeof(CallbackInfo), typeof(object[]), typeof(Type)});
            if (callLVMethod == null) 
                throw new DNError(DNErrorCode.ErrInternalCSharp);
            // One extra leading parameter: CreateDelegate binds the VeppDisposer as the target, so
            // callers pass only parameterTypes while IL argument 0 is the disposer. For
            // parameterTypes {int, ref string}, paramTypes is {VeppDisposer, int, ref string}.
            Type[]    paramTypes = new Type[parameterTypes.Length + 1];

            // public void HandlerMethodName(*parameterTypes)
            for(int i = 0; i < paramTypes.Length; i++)
            {
                if (i == 0)
                    paramTypes[0] = typeof(VeppDisposer);
                else
                    paramTypes[i] = parameterTypes[i-1];
            }

            DynamicMethod dynMethod = new DynamicMethod(methodName, returnType, paramTypes, typeof(CallbackHandler).Module );
            ILGenerator ilgen = dynMethod.GetILGenerator();
            LocalBuilder cbkInfoLocal = ilgen.DeclareLocal( typeof(CallbackInfo) );
            LocalBuilder    localInputArray = ilgen.DeclareLocal( typeof(object[]) );
            LocalBuilder    localHandler = ilgen.DeclareLocal( typeof(CallbackHandler) );

            // Declared only for non-void returns; they stay null otherwise and are used only on
            // the non-void paths.
            LocalBuilder    localRetType = null;
            LocalBuilder    resultLocal = null;

            // non-void return types
            if( IsNotVoid( returnType ) )
            {
                localRetType = ilgen.DeclareLocal( typeof(Type) );
                resultLocal = ilgen.DeclareLocal( returnType );
            }


            // The three handles are emitted as 64-bit or 32-bit constants to match the pointer
            // size and each is wrapped in an IntPtr, so the callback values are fixed when the
            // method is built.
            if (IntPtr.Size == 8)
            {
                //Create IntPtrs from Int64 representations
                ConstructorInfo intPtr64Ctor = typeof(IntPtr).GetConstructor(new Type[] { typeof(Int64)});
                ilgen.Emit(OpCodes.Ldc_I8, lvCbkInfo.ViReference.ToInt64());
                ilgen.Emit(OpCodes.Newobj, intPtr64Ctor);
                ilgen.Emit(OpCodes.Ldc_I8, lvCbkInfo.UserParameter.ToInt64());
                ilgen.Emit(OpCodes.Newobj, intPtr64Ctor);
                ilgen.Emit(OpCodes.Ldc_I8, lvCbkInfo.Cookie.ToInt64());
                ilgen.Emit(OpCodes.Newobj, intPtr64Ctor);
            }
            else
            {
                //Create IntPtrs from Int32 representations
                ConstructorInfo intPtr32Ctor = typeof(IntPtr).GetConstructor(new Type[] { typeof(int) });
                ilgen.Emit(OpCodes.Ldc_I4, lvCbkInfo.ViReference.ToInt32());
                ilgen.Emit(OpCodes.Newobj, intPtr32Ctor);
                ilgen.Emit(OpCodes.Ldc_I4,lvCbkInfo.UserParameter.ToInt32());
                ilgen.Emit(OpCodes.Newobj, intPtr32Ctor);
                ilgen.Emit(OpCodes.Ldc_I4, lvCbkInfo.Cookie.ToInt32());
                ilgen.Emit(OpCodes.Newobj, intPtr32Ctor);
            }
            // The stack now holds viref, userParam, cookie, type and flags in the constructor's
            // order; the new CallbackInfo is kept in a local.
            ilgen.Emit(OpCodes.Ldc_I4, lvCbkInfo.Type);
            ilgen.Emit(OpCodes.Ldc_I4, lvCbkInfo.Flags);
            ilgen.Emit( OpCodes.Newobj, cbkInfoCtor );
            ilgen.Emit( OpCodes.Stloc, cbkInfoLocal );


            // object[] args = new object[PARAM_TYPES.Length];
            ilgen.Emit(OpCodes.Ldc_I4, parameterTypes.Length );
            // One slot per caller parameter, not counting the disposer; zero parameters give an
            // empty array.
            ilgen.Emit(OpCodes.Newarr, typeof(Object) );
            ilgen.Emit(OpCodes.Stloc, localInputArray );


            // args[0]       = (type)param_1;
            // args[1]        = (type)param_2;
            // (...)
            // args[N-1] = (type)param_N;
            int paramIndex = 0;
            foreach( Type type in parameterTypes )
            {
                Type copy = type;
                bool byRef = copy.IsByRef;
                // For a by-ref parameter such as ref int, the element type int is used, the
                // pointer is dereferenced with Ldobj and the value boxed, so the array holds the
                // argument's current value.
                if (copy.HasElementType && byRef) {
                    copy = copy.GetElementType();
                }

                ilgen.Emit(OpCodes.Ldloc, localInputArray );
                ilgen.Emit(OpCodes.Ldc_I4, paramIndex );                // array element index

                // Offset by one because argument 0 is the bound disposer.
                ilgen.Emit(OpCodes.Ldarg, paramIndex + 1);
                if(byRef)
                    ilgen.Emit(OpCodes.Ldobj, copy);
                if( copy.IsValueType )
                    ilgen.Emit(OpCodes.Box, copy);
                ilgen.Emit(OpCodes.Stelem_Ref);
                paramIndex ++;
            }


            /*
             * Now call the common handling code
             */
            //  localRetType = typeof(Class);
            if(IsNotVoid(returnType ) )
            {
                Type[] thConst = new Type[] { typeof(System.RuntimeTypeHandle) };
                MethodInfo typeFromHandle = typeof(System.Type).GetMethod("GetTypeFromHandle", thConst);
                // The return type is passed as a Type object so CallLabView can convert the native
                // answer to it.
                ilgen.Emit(OpCodes.Ldtoken, returnType);
                ilgen.EmitCall(OpCodes.Call, typeFromHandle, null);
                ilgen.Emit(OpCodes.Stloc, localRetType);
            }



            // CallbackHandler handler = new CallbackHandler();
            ilgen.Emit(OpCodes.Newobj, ctor);
            ilgen.Emit(OpCodes.Stloc, localHandler);

            // handler.CallLabView(cbkInfo, args, retType);
            ilgen.Emit(OpCodes.Ldloc, localHandler);
            ilgen.Emit(OpCodes.Ldloc, cbkInfoLocal);
            ilgen.Emit(OpCodes.Ldloc, localInputArray);
            if (returnType != null && !m_typeVoid.Equals(returnType))
            {
                ilgen.Emit(OpCodes.Ldloc, localRetType);
            }
            else
            {
                ilgen.Emit(OpCodes.Ldnull);
            }
            // Leaves CallLabView's object result on the stack; it stays there through the
            // write-back loop, which consumes only what it pushes itself.
            ilgen.EmitCall(OpCodes.Callvirt, callLVMethod, null);


            
            // by-ref arguments are written back
            paramIndex = 0;
            foreach( Type type in parameterTypes )
            {
                // storing pointer back into input variables
                Type copy = type;
                if (copy.HasElementType && copy.IsByRef) {
                    copy = copy.GetElementType();

                    // Writes the possibly changed array slot back through the by-ref pointer:
                    // value types are unboxed and copied with Stobj, reference types are cast
                    // (skipped for object) and stored with Stind_Ref. Parameters that are not
                    // by-ref are left as they are.
                    ilgen.Emit(OpCodes.Ldarg, paramIndex + 1);
                    ilgen.Emit(OpCodes.Ldloc, localInputArray);
                    ilgen.Emit(OpCodes.Ldc_I4, paramIndex);         // array element index
                    ilgen.Emit(OpCodes.Ldelem_Ref);
                    if ( copy.IsValueType ) {
                        ilgen.Emit( OpCodes.Unbox, copy );
                        ilgen.Emit(OpCodes.Ldobj, copy);
                        ilgen.Emit(OpCodes.Stobj, copy);
                    } else {
                        if(!copy.Equals(typeof(object))) {
                            ilgen.Emit(OpCodes.Castclass, copy);
                        }
                        ilgen.Emit(OpCodes.Stind_Ref);
                    }
                }
                paramIndex ++;
            }


            // return result to the caller
            if( returnType != null && !m_typeVoid.Equals( returnType ) ) {
                if( returnType.IsValueType ) {
                    // Need to generate code that checks for object being null and
                    // returns a default instance in that case.
                    Label retDefault   = ilgen.DefineLabel();
                    Label done         = ilgen.DefineLabel();
                                        
                    // Dup keeps the result for unboxing after the null test. A null result yields
                    // resultLocal, which is never assigned and so holds the zeroed default, for
                    // example 0 for int.
                    ilgen.Emit(OpCodes.Dup);
                    ilgen.Emit(OpCodes.Brfalse, retDefault);
                    ilgen.Emit(OpCodes.Unbox, returnType);
                    ilgen.Emit(OpCodes.Ldobj, returnType );
                    ilgen.Emit(OpCodes.Br, done);
                    ilgen.MarkLabel(retDefault);
                    ilgen.Emit(OpCodes.Pop);
                    ilgen.Emit(OpCodes.Ldloc,resultLocal);
                    ilgen.MarkLabel(done);
                } else if (returnType.Equals(typeof(Object))) {
                    // do not cast
                } else {
                    // Reference results other than object are cast; an answer of a mismatched type
                    // throws InvalidCastException when the delegate runs.
                    ilgen.Emit(OpCodes.Castclass, returnType);
                }
            } else {
                // Void methods discard the result.
                ilgen.Emit( OpCodes.Pop );
            }
                        
            ilgen.Emit(OpCodes.Ret);
            
            // The disposer is bound as the delegate's target and keeps the VI's map entry alive.
            VeppDisposer veppDisp = VeppMap.Add(lvCbkInfo.ViReference);
            return dynMethod.CreateDelegate(handlerType, veppDisp);
        }
     
        // Hands a fired event to LabVIEW; returns the object that LabVIEW answers with.
        public unsafe object CallLabView(CallbackInfo info, object[] args, Type retType)
        {
            // The args array is wrapped so it can be passed natively; Finalize sits in finally so
            // it runs whether or not the native call throws.
            ObjectId argsId = new ObjectId(args);
            int retId = 0;
            int err;
            try
            {
                // retId receives the id of the native side's answer; a nonzero err becomes a
                // DNError carrying that code.
                err = Module1.CallLVEventCallback(info.ViReference, info.UserParameter, info.Cookie,
                    info.Type, info.Flags, argsId.ToNative(), &retId);
            }
            finally
            {
                argsId.Finalize();
            }
            if (err != 0)
                throw new DNError(err, "LabVIEW's callback for the event failed");

            // The answer is looked up by its id and converted when it is not already a retType, so
            // an int answer for a double return turns 5 into 5.0. A null answer or a null retType
            // is returned as is.
            object result = new ObjectId(retId).Target;
            if (result != null && retType != null && !retType.IsInstanceOfType(result))
                result = Convert.ChangeType(result, retType);
            return result;
        }

        [return:MarshalAs(UnmanagedType.U1)]
        private static bool IsVoid(Type t) {
            if (t != null)  
                return m_typeVoid.Equals(t);
            return true;
        }

        [return:MarshalAs(UnmanagedType.U1)]
        private static bool IsNotVoid(Type t) {
            if (t != null) 
                return !m_typeVoid.Equals(t);
            return false;
        }
        
    }
}

#pragma warning restore 1591
