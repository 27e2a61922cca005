/*
 * Adapters that let the interpreter call host .NET methods, constructors and struct operators;
 * most nested classes hold a resolved MethodInfo, ConstructorInfo or typed delegate. Invoke(recv,
 * args) works on boxed objects and returns a boxed result. The stack variants find operand k at
 * slot bp + ir[argBase + k], read it through dw, dx or dy or from ref_, and put the result at slot
 * bp + dst. That result is stored either boxed into ref_ or as raw bytes at num + slot * 4, and
 * void actions store nothing. The struct-receiver classes check the receiver slot's SType tag,
 * then either run a by-ref delegate on the slot bytes or fall back to a shared Entry with boxed
 * arguments.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace IlInterpreter.Interpreter
{
    /// <summary>
    /// Bridges the interpreter's managed objects/values to real .NET APIs via reflection.
    /// </summary>
    internal sealed partial class HostBinding
    {
        // `method(args)` on a static target; the receiver is ignored.
        private sealed partial class StaticMethodInvoker
        {
            internal object Invoke(object recv, object[] args)
            {
                // Passing null as the target is the reflection form for a static call; an
                // exception thrown by the callee comes back wrapped in TargetInvocationException.
                return method.Invoke(null, args);
            }
        }

        // Picks `m0` when the dispatch argument has the dispatch type, `m1` otherwise.
        private sealed class DispatchByTypeInvoker
        {
            /// <summary>
            /// Index into args of the argument whose runtime type picks between m0 and m1.
            /// </summary>
            public int dispatchIdx;
            /// <summary>
            /// Matched by exact type equality, so an argument whose type derives from tDispatch, or
            /// a null argument, selects m1.
            /// </summary>
            public Type tDispatch;
            /// <summary>
            /// Both m0 and m1 are invoked with a null target and the same args array, so both must
            /// be static and accept that argument list.
            /// </summary>
            public MethodInfo m0;
            public MethodInfo m1;

            internal object Invoke(object recv, object[] args)
            {
                return (args[dispatchIdx]?.GetType() == tDispatch ? m0 : m1).Invoke(null, args);
            }
        }

        // `all[b](args)` where `b` is the overload picked from the runtime arguments.
        private sealed class OverloadPickInvoker
        {
            /// <summary>
            /// Parallel to all: pss[i] holds the parameters of all[i], so the index
            /// PickOverloadByArgs returns for pss is reused on all.
            /// </summary>
            public ParameterInfo[][] pss;
            public MethodInfo[] all;

            internal object Invoke(object recv, object[] args)
            {
                int b = HostBinding.PickOverloadByArgs(pss, args);
                // A negative result means no overload was picked; the call then goes to overload 0
                // instead of stopping here.
                if (b < 0) b = 0;
                // Coercion is applied to the caller's args array against the chosen overload's
                // parameters, before that same array is handed to reflection.
                HostBinding.CoerceArgs(args, pss[b]);
                return all[b].Invoke(null, args);
            }
        }

        // `m(args)` when there is exactly one static method.
        private sealed class SingleStaticMethodInvoker
        {
            public MethodInfo m;

            internal object Invoke(object recv, object[] args)
            {
                // No overload choice or coercion happens here: args go to reflection as they are,
                // so their count and boxed types must already fit m.
                return m.Invoke(null, args);
            }
        }

        // Constructor form of OverloadPickInvoker.
        private sealed class CtorOverloadPickInvoker
        {
            /// <summary>
            /// Parallel to all, as in OverloadPickInvoker: pss[i] describes the parameters of
            /// all[i].
            /// </summary>
            public ParameterInfo[][] pss;
            public ConstructorInfo[] all;

            internal object Invoke(object recv, object[] args)
            {
                int b = HostBinding.PickOverloadByArgs(pss, args);
                // Same fallback as the method form: with no match, constructor 0 is used.
                if (b < 0) b = 0;
                HostBinding.CoerceArgs(args, pss[b]);
                // ConstructorInfo.Invoke(args) creates a new instance, so no receiver is needed.
                return all[b].Invoke(args);
            }
        }

        // `ctor(args)` — the receiver is always ignored for constructors.
        private sealed class CtorInvoker
        {
            public ConstructorInfo ctor;

            internal object Invoke(object recv, object[] args)
            {
                // Returns the newly built object, boxed when the declaring type is a struct.
                return ctor.Invoke(args);
            }
        }

        // `v op x` / `x op v` where one operand is a struct and the other a float.
        private sealed class MixedScalarOpInvoker<T>
        {
            /// <summary>
            /// Used when the struct comes first (v op x); delFT covers the float-first order (x op
            /// v).
            /// </summary>
            public Func<T, float, T> delTF;
            public Func<float, T, T> delFT;

            internal object Invoke(object b, object[] a)
            {
                // Operand order is found from whether a[0] is a boxed T; a[1] must then be a boxed
                // float, since unboxing a boxed int or double as float throws
                // InvalidCastException.
                if (a[0] is T recv) return delTF(recv, (float)a[1]);
                // Reached whenever a[0] is not a T, so a[0] must be the boxed float and a[1] the
                // boxed T.
                return delFT((float)a[0], (T)a[1]);
            }

            internal unsafe void InvokeStackBoxed(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Operand k sits at slot bp + ir[argBase + k]; e.g. bp = 10 and ir[argBase] = 2
                // give slot 12, whose bytes start at num + 48 on the raw path.
                int a0 = bp + (int)ir[argBase], a1 = bp + (int)ir[argBase + 1];
                // The boxed form tests ref_ for a boxed T to find the struct side, reads the other
                // operand through dw, and stores the boxed result in ref_ at slot bp + dst.
                if (ref_[a0] is T recvS) { ref_[bp + dst] = delTF(recvS, HostBinding.dw<T>(num, ref_, slotT, a1)); }
                else { ref_[bp + dst] = delFT(HostBinding.dw<T>(num, ref_, slotT, a0), (T)ref_[a1]); }
            }

            /// <summary>
            /// The raw result is written unboxed at num + (bp + dst) * 4 and spans sizeof(T) bytes;
            /// e.g. a 12-byte struct with bp = 0 and dst = 5 covers bytes 20 to 31, three
            /// consecutive slots.
            /// </summary>
            internal unsafe void InvokeStackRaw(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a0 = bp + (int)ir[argBase], a1 = bp + (int)ir[argBase + 1];
                // Here the left operand counts as the struct when its slot tag is Vt or ref_ holds
                // a boxed T; struct operands are read through dy and the float one through dw.
                if (slotT[a0 - HostBinding.FastFrameBase] == SType.Vt || ref_[a0] is T)
                    Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, delTF(HostBinding.dy<T, T>(num, ref_, slotT, a0), HostBinding.dw<T>(num, ref_, slotT, a1)));
                else
                    Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, delFT(HostBinding.dw<T>(num, ref_, slotT, a0), HostBinding.dy<T, T>(num, ref_, slotT, a1)));
            }
        }

        // `v1 op v2` or `v op x`, chosen by the type of the second operand.
        private sealed class VectorOrScalarOpInvoker<T>
        {
            /// <summary>
            /// Struct-by-struct form, chosen when the second operand is itself a T.
            /// </summary>
            public Func<T, T, T> delTT;
            public Func<T, float, T> delTF;

            internal object Invoke(object b, object[] a)
            {
                var param = a[1];
                // Unlike MixedScalarOpInvoker, the first operand is taken as T in both branches;
                // only a[1] decides, and when it is not a T it must be a boxed float.
                return param is T param_ ? delTT((T)a[0], param_) : delTF((T)a[0], (float)a[1]);
            }

            internal unsafe void InvokeStackBoxed(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a0 = bp + (int)ir[argBase], a1 = bp + (int)ir[argBase + 1];
                // Same choice in boxed form: a boxed T in the second slot selects delTT, and
                // anything else is read through dw as the float.
                if (ref_[a1] is T b) { ref_[bp + dst] = delTT((T)ref_[a0], b); }
                else { ref_[bp + dst] = delTF((T)ref_[a0], HostBinding.dw<T>(num, ref_, slotT, a1)); }
            }

            internal unsafe void InvokeStackRaw(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a0 = bp + (int)ir[argBase], a1 = bp + (int)ir[argBase + 1];
                // In the raw form only the second slot's tag decides: Vt selects delTT, and any
                // other tag is treated as a float operand.
                if (slotT[a1 - HostBinding.FastFrameBase] == SType.Vt)
                    Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, delTT(HostBinding.dy<T, T>(num, ref_, slotT, a0), HostBinding.dy<T, T>(num, ref_, slotT, a1)));
                else
                    Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, delTF(HostBinding.dy<T, T>(num, ref_, slotT, a0), HostBinding.dw<T>(num, ref_, slotT, a1)));
            }
        }

        // T :: () (Time.deltaTime).
        private sealed class StaticGetterInvoker<T>
        {
            public Func<T> del;

            internal object Invoke(object a, object[] b) => del();

            /// <summary>
            /// No operands are read; this form stores the boxed result in ref_, while
            /// InvokeStackRaw below writes the unboxed value at num + (bp + dst) * 4.
            /// </summary>
            internal unsafe void InvokeStackBoxed(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { ref_[bp + dst] = del(); }

            internal unsafe void InvokeStackRaw(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del()); }
        }

        // float :: (float, float) (Mathf.Max / ...).
        private sealed class FloatBinaryInvoker<T>
        {
            /// <summary>
            /// T is not part of the delegate's signature; it is only forwarded to dw when operands
            /// are read on the stack path.
            /// </summary>
            public Func<float, float, float> del;

            internal object Invoke(object b, object[] a) => del((float)a[0], (float)a[1]);

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                // The float result occupies one 4-byte slot at num + (bp + dst) * 4.
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(HostBinding.dw<T>(num, ref_, slotT, a), HostBinding.dw<T>(num, ref_, slotT, b)));
            }
        }

        // float :: (float) (Mathf.Sin / Mathf.Floor / ...).
        private sealed class FloatUnaryInvoker<T>
        {
            public Func<float, float> del;

            /// <summary>
            /// The unboxing cast needs exactly a boxed float; a boxed int here throws
            /// InvalidCastException.
            /// </summary>
            internal object Invoke(object b, object[] a) => del((float)a[0]);

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase])));
            }
        }

        // int :: (int) (Mathf.Abs).
        private sealed class IntUnaryInvoker<T>
        {
            public Func<int, int> del;

            internal object Invoke(object b, object[] a) => del((int)a[0]);

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // The single operand at slot bp + ir[argBase] is read through dx, and the int
                // result fills one 4-byte slot.
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(HostBinding.dx<T>(num, ref_, slotT, bp + (int)ir[argBase])));
            }
        }

        // int :: (int, int) (Mathf.Max / Mathf.Min).
        private sealed class IntBinaryInvoker<T>
        {
            public Func<int, int, int> del;

            /// <summary>
            /// Boxed arguments must be boxed ints; the unboxing casts throw InvalidCastException
            /// for other boxed types such as long.
            /// </summary>
            internal object Invoke(object b, object[] a) => del((int)a[0], (int)a[1]);

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Example: bp = 4 with ir[argBase] = 1 and ir[argBase + 1] = 3 reads slots 5 and
                // 7, and the result goes to bytes (4 + dst) * 4 onward.
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(HostBinding.dx<T>(num, ref_, slotT, a), HostBinding.dx<T>(num, ref_, slotT, b)));
            }
        }

        // Struct constructor: reads each operand according to the declared
        // parameter type and writes the constructed struct into the frame.
        private sealed class StructCtorInvoker<T>
        {
            /// <summary>
            /// Number of operands read from ir; cps is indexed up to this count, so it needs at
            /// least that many entries.
            /// </summary>
            public int paramCount;
            /// <summary>
            /// cps[i0] gives the declared type of parameter i0, which decides how operand i0 is
            /// read and boxed.
            /// </summary>
            public ParameterInfo[] cps;
            public ConstructorInfo captured;
            /// <summary>
            /// Used only for its _structLayoutsByType table, which lets struct-typed arguments be
            /// boxed straight from slot bytes.
            /// </summary>
            public HostBinding owner;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // A fresh array is built on each call, since reflection takes the arguments as
                // object[].
                var args = new object[paramCount];
                for (int i0 = 0; i0 < paramCount; i0++)
                {
                    int p = bp + (int)ir[argBase + i0];
                    var pt = cps[i0].ParameterType;
                    // Each case reads the operand through dw or dx and boxes it as the exact
                    // parameter type, since reflection would not accept a boxed int for a byte or
                    // bool parameter. A bool is true for any non-zero value, narrower integers are
                    // cast (65 becomes 'A' as a char), and enums are built from the int by
                    // Enum.ToObject.
                    if (pt == typeof(float)) { args[i0] = HostBinding.dw<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(int)) { args[i0] = HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(bool)) { args[i0] = HostBinding.dx<T>(num, ref_, slotT, p) != 0; }
                    else if (pt == typeof(char)) { args[i0] = (char)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(byte)) { args[i0] = (byte)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(sbyte)) { args[i0] = (sbyte)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(short)) { args[i0] = (short)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(ushort)) { args[i0] = (ushort)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt == typeof(uint)) { args[i0] = (uint)HostBinding.dx<T>(num, ref_, slotT, p); }
                    else if (pt.IsEnum) { args[i0] = Enum.ToObject(pt, HostBinding.dx<T>(num, ref_, slotT, p)); }
                    else
                    {
                        HostBinding.StructLayout pl;
                        // A struct-typed parameter whose slot is tagged Vt and whose layout is
                        // known is boxed from the raw bytes at num + p * 4; in any other case the
                        // object held in ref_ at that slot is passed.
                        if (slotT[p] == SType.Vt && pt.IsValueType && owner._structLayoutsByType.TryGetValue(pt, out pl)) { args[i0] = pl.BoxFromPtr(num + p * 4); }
                        else { args[i0] = ref_[p]; }
                    }
                }
                // The constructor runs through reflection and its boxed result is unboxed to T; a
                // declaring type other than T would throw InvalidCastException here.
                var r = (T)captured.Invoke(args);
                // Written unboxed over sizeof(T) bytes starting at the destination slot.
                Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, r);
            }
        }

        // Zero-fills the `sz`-byte struct block at the destination slot.
        private sealed class StructZeroFill<T>
        {
            /// <summary>
            /// A byte count, not a slot count: sz = 12 clears the three 4-byte slots from the
            /// destination on.
            /// </summary>
            public int sz;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Byte offset of the destination slot; e.g. bp = 2 and dst = 3 give byte 20.
                int dp = (bp + dst) * 4;
                for (int i0 = 0; i0 < sz; i0++) num[dp + i0] = 0;
            }
        }

        // Zero-fills the struct block, then writes each field operand at its
        // byte offset: `kinds[k]` is 0 for float fields and non-zero for int fields.
        private sealed class StructFieldPack<T>
        {
            /// <summary>
            /// Total byte size of the struct, cleared before any field is written so that padding
            /// and unset bytes end up zero.
            /// </summary>
            public int sz;
            /// <summary>
            /// Parallel to offs, with one entry per field operand.
            /// </summary>
            public int[] kinds;
            /// <summary>
            /// Byte offsets from the start of the struct; its length sets how many operands are
            /// read, with operand k coming from slot bp + ir[argBase + k].
            /// </summary>
            public int[] offs;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int dp = (bp + dst) * 4;
                for (int i0 = 0; i0 < sz; i0++) num[dp + i0] = 0;
                for (int k = 0; k < offs.Length; k++)
                {
                    int src = bp + (int)ir[argBase + k];
                    // E.g. dp = 20 with offs {0, 4, 8} and kinds {0, 0, 1} stores two floats at
                    // bytes 20 and 24 and an int at byte 28; each write is 4 bytes, so offsets
                    // closer than 4 would overlap.
                    if (kinds[k] == 0) { Unsafe.WriteUnaligned<float>(num + (dp + offs[k]), HostBinding.dw<T>(num, ref_, slotT, src)); }
                    else { Unsafe.WriteUnaligned<int>(num + (dp + offs[k]), HostBinding.dx<T>(num, ref_, slotT, src)); }
                }
            }
        }

        // Holds the resolved boxed entry used by the struct-receiver fallbacks.
        private sealed class EntryHolder<T>
        {
            /// <summary>
            /// Invokers keep a reference to this holder rather than to the Entry, so one assignment
            /// to entry is seen by every invoker sharing the holder; entry is called with the
            /// receiver and an array of boxed arguments.
            /// </summary>
            public Entry entry;
        }

        // Arity-0 float getter on a struct receiver (`Vector3.magnitude`).
        private sealed class VtRecvFloatGetter<T>
        {
            public RefRecvFn<T, float> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // The receiver's slot index is stored three entries before argBase in ir, ahead of
                // the argument indices.
                int argSlot = (int)ir[argBase - 3];
                // When the receiver slot is tagged Vt, Unsafe.AsRef views the slot bytes as a T
                // and the by-ref delegate reads the struct in place, without boxing.
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4))); }
                else
                {
                    // Fallback for a receiver not held inline: the boxed recv goes through the
                    // shared Entry with no arguments.
                    var r = holder.entry(recv, Array.Empty<object>());
                    var dp = num + (bp + dst) * 4;
                    // The object result is narrowed to a float: a float passes as is, an int is
                    // converted (3 becomes 3f), and anything else, null included, becomes 0f.
                    Unsafe.WriteUnaligned<float>(dp, r is float f ? f : (r is int fi ? (float)fi : 0f));
                }
            }
        }

        // `v1 op v2` where both operands are structs.
        private sealed class BinaryOpInvoker<T>
        {
            /// <summary>
            /// Used where both operands are T; on the boxed paths each must be a boxed T, or the
            /// casts throw.
            /// </summary>
            public Func<T, T, T> del;

            internal object Invoke(object b, object[] a) => del((T)a[0], (T)a[1]);

            internal unsafe void InvokeStackBoxed(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                // The result is stored boxed in ref_ at slot bp + dst.
                ref_[bp + dst] = del((T)ref_[a], (T)ref_[b]);
            }

            internal unsafe void InvokeStackRaw(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                // Both operands are read through dy, and the result is written unboxed over
                // sizeof(T) bytes at the destination.
                Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del(HostBinding.dy<T, T>(num, ref_, slotT, a), HostBinding.dy<T, T>(num, ref_, slotT, b)));
            }
        }

        // Arity-0 bool getter on a struct receiver.
        private sealed class VtRecvBoolGetter<T>
        {
            public RefRecvFn<T, bool> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The bool is stored in an int slot, as 1 for true and 0 for false.
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4)) ? 1 : 0); }
                else
                {
                    var r = holder.entry(recv, Array.Empty<object>());
                    var dp = num + (bp + dst) * 4;
                    // The fallback keeps an int as is, maps a bool to 1 or 0, and writes 0 for any
                    // other result.
                    Unsafe.WriteUnaligned<int>(dp, r is int i ? i : (r is bool bb ? (bb ? 1 : 0) : 0));
                }
            }
        }

        // Arity-0 int getter on a struct receiver (`GetHashCode()`).
        private sealed class VtRecvIntGetter<T>
        {
            public RefRecvFn<T, int> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // Read in place through the by-ref delegate when the receiver slot is tagged Vt.
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4))); }
                else
                {
                    var r = holder.entry(recv, Array.Empty<object>());
                    var dp = num + (bp + dst) * 4;
                    // Only an int result is kept; any other type, or null, stores 0.
                    Unsafe.WriteUnaligned<int>(dp, r is int i ? i : 0);
                }
            }
        }

        // Arity-0 struct-returning method on a struct receiver.
        private sealed class VtRecvStructGetter<T>
        {
            public RefRecvFn<T, T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The fallback unboxes the Entry result to T, so a null or differently typed
                // result throws instead of writing zeros.
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4))); }
                else { Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, (T)holder.entry(recv, Array.Empty<object>())); }
            }
        }

        // Void-returning arity-0 modifier on a struct receiver.
        private sealed class VtRecvAction<T>
        {
            public RefRecvAct<T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The by-ref call can change the struct bytes in the slot itself; the fallback
                // receives the boxed recv, its result is dropped, and nothing is written back to
                // the slot.
                if (slotT[argSlot] == SType.Vt) { del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4)); }
                else { holder.entry(recv, Array.Empty<object>()); }
            }
        }

        // Void-returning arity-1 float-arg modifier on a struct receiver.
        private sealed class VtRecvFloatAction<T>
        {
            public RefRecvAct1F<T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The argument is read before the branch, so the in-place and fallback paths get
                // the same value; the fallback boxes it into a one-element array.
                float p0 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                if (slotT[argSlot] == SType.Vt) { del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0); }
                else { holder.entry(recv, new object[] { p0 }); }
            }
        }

        // Void-returning arity-1 int-arg modifier on a struct receiver.
        private sealed class VtRecvIntAction<T>
        {
            public RefRecvAct1I<T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // Same order as the float action, with the argument read through dx as an int.
                int p0 = HostBinding.dx<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                if (slotT[argSlot] == SType.Vt) { del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0); }
                else { holder.entry(recv, new object[] { p0 }); }
            }
        }

        // Void-returning arity-2 float-arg modifier (`Set(x, y)`).
        private sealed class VtRecvFloat2Action<T>
        {
            public RefRecvAct2F<T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                float p0 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                float p1 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 1]);
                // p0 and p1 come from consecutive ir entries starting at argBase and are passed in
                // that order on either path.
                if (slotT[argSlot] == SType.Vt) { del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0, p1); }
                else { holder.entry(recv, new object[] { p0, p1 }); }
            }
        }

        // Void-returning arity-3 float-arg modifier (`Set(x, y, z)`).
        private sealed class VtRecvFloat3Action<T>
        {
            public RefRecvAct3F<T> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // Three float operands are read from ir[argBase] through ir[argBase + 2]; as with
                // the other modifiers, only the Vt path changes the slot bytes in place.
                float p0 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                float p1 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 1]);
                float p2 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 2]);
                if (slotT[argSlot] == SType.Vt) { del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0, p1, p2); }
                else { holder.entry(recv, new object[] { p0, p1, p2 }); }
            }
        }

        // Float-returning arity-1 float-arg method on a struct receiver.
        private sealed class VtRecvFloatArgFloatGetter<T>
        {
            public RefRecvFn1F<T, float> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The float argument is read once and shared by both paths.
                float p0 = HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0)); }
                else
                {
                    var r = holder.entry(recv, new object[] { p0 });
                    var dp = num + (bp + dst) * 4;
                    // Same narrowing as VtRecvFloatGetter: a float is kept, an int is converted,
                    // and anything else becomes 0f.
                    Unsafe.WriteUnaligned<float>(dp, r is float f ? f : (r is int fi ? (float)fi : 0f));
                }
            }
        }

        // Int-returning arity-1 int-arg method on a struct receiver.
        private sealed class VtRecvIntArgIntGetter<T>
        {
            public RefRecvFn1I<T, int> del;
            public EntryHolder<T> holder;

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int argSlot = (int)ir[argBase - 3];
                // The int argument is read through dx before the branch, so both paths use it.
                int p0 = HostBinding.dx<T>(num, ref_, slotT, bp + (int)ir[argBase]);
                if (slotT[argSlot] == SType.Vt) { Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(ref Unsafe.AsRef<T>(num + (bp + argSlot) * 4), p0)); }
                else
                {
                    var r = holder.entry(recv, new object[] { p0 });
                    var dp = num + (bp + dst) * 4;
                    // Non-int results, null included, store 0.
                    Unsafe.WriteUnaligned<int>(dp, r is int i ? i : 0);
                }
            }
        }

        // `v op x` with a struct left operand and a float right operand.
        private sealed class ScaleOpInvoker<T>
        {
            /// <summary>
            /// Covers only the struct-first order; MixedScalarOpInvoker handles both orders.
            /// </summary>
            public Func<T, float, T> del;

            internal object Invoke(object b, object[] a) => del((T)a[0], (float)a[1]);

            internal unsafe void InvokeStackBoxed(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                // The left operand must be a boxed T in ref_ and the right one comes through dw;
                // the result is stored boxed.
                ref_[bp + dst] = del((T)ref_[a], HostBinding.dw<T>(num, ref_, slotT, b));
            }

            internal unsafe void InvokeStackRaw(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int a = bp + (int)ir[argBase], b = bp + (int)ir[argBase + 1];
                // The raw form reads the left operand through dy and writes the unboxed T over
                // sizeof(T) bytes at the destination.
                Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del(HostBinding.dy<T, T>(num, ref_, slotT, a), HostBinding.dw<T>(num, ref_, slotT, b)));
            }
        }

        // Float getter on a boxed receiver.
        private sealed class RecvFloatGetter<T>
        {
            public Func<T, float> del;

            /// <summary>
            /// recv is unboxed to T, so a null or differently typed receiver throws before del
            /// runs.
            /// </summary>
            internal object Invoke(object recv, object[] a) => del((T)recv);

            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del((T)recv)); }
        }

        // T :: (T) on a boxed receiver.
        private sealed class RecvUnaryInvoker<T>
        {
            public Func<T, T> del;

            internal object Invoke(object recv, object[] a) => del((T)recv);

            /// <summary>
            /// Unlike the raw-writing stack forms, the result is stored boxed in ref_ at slot bp +
            /// dst.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { ref_[bp + dst] = del((T)recv); }
        }

        // Void action on a boxed receiver with a struct argument.
        private sealed class RecvStructAction<T>
        {
            public Action<T, T> del;

            internal object Invoke(object recv, object[] a) { del((T)recv, (T)a[0]); return null; }

            /// <summary>
            /// The struct argument is taken boxed from ref_ at slot bp + ir[argBase]; nothing is
            /// stored for the void result.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { del((T)recv, (T)ref_[bp + (int)ir[argBase]]); }
        }

        // Void action on a boxed receiver with a float argument.
        private sealed class RecvFloatAction<T>
        {
            public Action<T, float> del;

            internal object Invoke(object recv, object[] a) { del((T)recv, (float)a[0]); return null; }

            /// <summary>
            /// The argument is read through dw; dst is not used because the action returns nothing.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { del((T)recv, HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase])); }
        }

        // Void action on a boxed receiver with an int argument.
        private sealed class RecvIntAction<T>
        {
            public Action<T, int> del;

            /// <summary>
            /// Returns null because the action has no result.
            /// </summary>
            internal object Invoke(object recv, object[] a) { del((T)recv, (int)a[0]); return null; }

            /// <summary>
            /// The argument is read through dx as an int.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { del((T)recv, HostBinding.dx<T>(num, ref_, slotT, bp + (int)ir[argBase])); }
        }

        // Void action on a boxed receiver with no arguments.
        private sealed class RecvAction<T>
        {
            public Action<T> del;

            internal object Invoke(object recv, object[] a) { del((T)recv); return null; }

            /// <summary>
            /// No operands are read from ir, and nothing is stored.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) => del((T)recv);
        }

        // Void action on a boxed receiver with two float arguments.
        private sealed class RecvFloat2Action<T>
        {
            public Action<T, float, float> del;

            internal object Invoke(object recv, object[] a) { del((T)recv, (float)a[0], (float)a[1]); return null; }

            /// <summary>
            /// Two floats are read from consecutive ir entries starting at argBase and passed in
            /// order.
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { del((T)recv, HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]), HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 1])); }
        }

        // Void action on a boxed receiver with three float arguments.
        private sealed class RecvFloat3Action<T>
        {
            public Action<T, float, float, float> del;

            internal object Invoke(object recv, object[] a) { del((T)recv, (float)a[0], (float)a[1], (float)a[2]); return null; }

            /// <summary>
            /// Three float operands are read left to right from ir[argBase] through ir[argBase +
            /// 2].
            /// </summary>
            internal unsafe void InvokeStack(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp) { del((T)recv, HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase]), HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 1]), HostBinding.dw<T>(num, ref_, slotT, bp + (int)ir[argBase + 2])); }
        }

        // Float-returning method on a boxed receiver with a float argument.
        private sealed partial class RecvFloatArgFloatGetter<T>
        {
            public Func<T, float, float> del;

            /// <summary>
            /// Both recv and a[0] are unboxed, so a[0] must be a boxed float; the float result is
            /// returned boxed.
            /// </summary>
            internal object Invoke(object recv, object[] a) { return del((T)recv, (float)a[0]); }
        }
    }
}
