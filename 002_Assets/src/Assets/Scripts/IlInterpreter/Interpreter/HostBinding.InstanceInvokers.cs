/*
 * Adapters that let the interpreter call host delegates in two ways. InvokeBoxed takes the
 * receiver and an object[] of arguments and returns a boxed result: null for setters, and int 1 or
 * 0 for bool. The InvokeSlots-style methods instead read frame-relative argument slot numbers from
 * the ir stream starting at argBase, add the frame base bp, and write the result straight into the
 * frame at bp + dst. Numeric slots in num are 4 bytes wide, so a slot's byte offset is its
 * absolute index times 4, while object results go into ref_ at the same index. Static adapters
 * ignore the receiver parameter, and an identity comparer for HostBinding.Entry closes the file.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using UnityEngine;
using EType = System.Reflection.Metadata.EntityHandle;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class HostBinding
    {
        private sealed partial class InstanceFloatToFloat<T>
        {
            /// <summary>
            /// The result is written as a float at byte offset (bp + dst) * 4, so bp 8 and dst 2
            /// give byte 40. The single argument is the value dw returns for absolute slot bp +
            /// ir[argBase], which means ir holds slot numbers relative to the frame.
            /// </summary>
            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del((T)recv, dw<T>(num, ref_, slotT, bp + (int)ir[argBase])));
            }
        }

        /// <summary>
        /// Wraps an instance delegate taking and returning int. The receiver is cast to T before
        /// each call, so a receiver of an unrelated type throws InvalidCastException.
        /// </summary>
        private sealed class InstanceIntToInt<T>
        {
            public Func<T, int, int> del;

            /// <summary>
            /// Unboxing with (int) needs a[0] to be a boxed int exactly; a boxed long or short
            /// throws InvalidCastException rather than converting.
            /// </summary>
            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv, (int)a[0]);
            }

            /// <summary>
            /// Uses the same slot layout as the float variant, but the argument goes through dx and
            /// the result is stored as a 4-byte int.
            /// </summary>
            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del((T)recv, dx<T>(num, ref_, slotT, bp + (int)ir[argBase])));
            }
        }

        /// <summary>
        /// Static (float, T) -&gt; T delegate with two slot forms, picked by where T values live:
        /// the ref-slot form keeps T boxed in ref_, and the num-slot form keeps its raw bytes in
        /// num.
        /// </summary>
        private sealed class StaticFloatValueToValue<T>
        {
            public Func<float, T, T> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((float)a[0], (T)a[1]);
            }

            internal unsafe void InvokeToRefSlot(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Both operands are frame-relative: ir[argBase] and ir[argBase + 1] are
                // consecutive entries of the instruction stream, each offset by bp.
                int first = bp + (int)ir[argBase];
                int second = bp + (int)ir[argBase + 1];
                // The second operand is unboxed from ref_ and the result is boxed back into ref_,
                // so num is never written on this path.
                ref_[bp + dst] = del(dw<T>(num, ref_, slotT, first), (T)ref_[second]);
            }

            internal unsafe void InvokeToNumSlot(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                int second = bp + (int)ir[argBase + 1];
                // WriteUnaligned<T> writes sizeof(T) bytes, so a T wider than 4 bytes fills
                // consecutive slots starting at dst. For example, a 12-byte struct at dst 5 covers
                // slots 5, 6 and 7, and the frame must have room for all of them.
                Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del(dw<T>(num, ref_, slotT, first), dy<T, T>(num, ref_, slotT, second)));
            }
        }

        /// <summary>
        /// Bool results are not stored as bool: both paths turn true into 1 and false into 0 so the
        /// value fits the 4-byte int slot convention.
        /// </summary>
        private sealed class InstanceBoolGetter<T>
        {
            public Func<T, bool> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                // The (object) casts make both branches box an int, so anything unboxing this
                // result must use (int), not (bool).
                return del((T)recv) ? (object)1 : (object)0;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del((T)recv) ? 1 : 0);
            }
        }

        private sealed class InstanceIntGetter<T>
        {
            public Func<T, int> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del((T)recv));
            }
        }

        private sealed class InstanceObjectGetter<T>
        {
            public Func<T, object> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Object results bypass num and land in ref_ at the same absolute index bp + dst
                // that a numeric result would use.
                ref_[bp + dst] = del((T)recv);
            }
        }

        private sealed class InstanceFloatGetter<T>
        {
            public Func<T, float> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del((T)recv));
            }
        }

        /// <summary>
        /// Returns a value of the receiver's own type T. On the slot path it is stored in ref_, so
        /// a value-type T is boxed there.
        /// </summary>
        private sealed class InstanceSelfGetter<T>
        {
            public Func<T, T> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                ref_[bp + dst] = del((T)recv);
            }
        }

        private sealed class InstanceBoolCall<T>
        {
            public Func<T, bool> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                // Follows the same 1/0 boxing as InstanceBoolGetter, so callers see an int, not a
                // bool.
                return del((T)recv) ? (object)1 : (object)0;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del((T)recv) ? 1 : 0);
            }
        }

        private sealed class InstanceIntCall<T>
        {
            public Func<T, int> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del((T)recv));
            }
        }

        private sealed class InstanceObjectCall<T>
        {
            public Func<T, object> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                ref_[bp + dst] = del((T)recv);
            }
        }

        private sealed class InstanceFloatSetter<T>
        {
            /// <summary>
            /// Setters return null from InvokeBoxed and write nothing on the slot path, so dst goes
            /// unused.
            /// </summary>
            public Action<T, float> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                del((T)recv, (float)a[0]);
                return null;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                del((T)recv, dw<T>(num, ref_, slotT, bp + (int)ir[argBase]));
            }
        }

        private sealed class InstanceValueSetter<T>
        {
            public Action<T, T> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                del((T)recv, (T)a[0]);
                return null;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // Unlike the other setters, the argument is taken from ref_ and unboxed to T, so
                // it must have been stored there as a boxed T. A null in that slot throws
                // NullReferenceException when T is a value type.
                del((T)recv, (T)ref_[bp + (int)ir[argBase]]);
            }
        }

        /// <summary>
        /// Static comparison over two T operands. The bool result is encoded as int 1 or 0 on both
        /// paths.
        /// </summary>
        private sealed class StaticBinaryBool<T>
        {
            public Func<T, T, bool> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((T)a[0], (T)a[1]) ? (object)1 : (object)0;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                int second = bp + (int)ir[argBase + 1];
                // Both operands go through dy<T, T>, and the bool result is stored as 1 or 0 in
                // the int slot at bp + dst.
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(dy<T, T>(num, ref_, slotT, first), dy<T, T>(num, ref_, slotT, second)) ? 1 : 0);
            }
        }

        private sealed class InstanceIntSetter<T>
        {
            public Action<T, int> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                del((T)recv, (int)a[0]);
                return null;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                del((T)recv, dx<T>(num, ref_, slotT, bp + (int)ir[argBase]));
            }
        }

        private sealed class InstanceBoolSetter<T>
        {
            public Action<T, bool> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                object arg = a[0];
                // Accepts the argument boxed either as an int, where any nonzero value means true
                // (2 gives true), or as a bool. Any other boxed type makes the (bool) unbox throw
                // InvalidCastException.
                bool value = arg is int ? (int)arg != 0 : (bool)arg;
                del((T)recv, value);
                return null;
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                // The slot holds an int, and nonzero maps to true, which matches the 1/0 encoding
                // the bool adapters write.
                del((T)recv, dx<T>(num, ref_, slotT, bp + (int)ir[argBase]) != 0);
            }
        }

        private sealed class StaticBinaryInt<T>
        {
            public Func<T, T, int> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((T)a[0], (T)a[1]);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                int second = bp + (int)ir[argBase + 1];
                // Both operands are resolved against bp before dy is called, and the int result
                // fills exactly one 4-byte slot.
                Unsafe.WriteUnaligned<int>(num + (bp + dst) * 4, del(dy<T, T>(num, ref_, slotT, first), dy<T, T>(num, ref_, slotT, second)));
            }
        }

        private sealed class StaticUnaryFloat<T>
        {
            public Func<T, float> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((T)a[0]);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                // Only one operand index is read from ir; the float result occupies one 4-byte
                // slot at bp + dst.
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(dy<T, T>(num, ref_, slotT, first)));
            }
        }

        private sealed class StaticBinaryFloat<T>
        {
            public Func<T, T, float> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((T)a[0], (T)a[1]);
            }

            internal unsafe void InvokeSlots(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                int second = bp + (int)ir[argBase + 1];
                // Same operand resolution as StaticBinaryInt, but the result is stored with float
                // bit layout.
                Unsafe.WriteUnaligned<float>(num + (bp + dst) * 4, del(dy<T, T>(num, ref_, slotT, first), dy<T, T>(num, ref_, slotT, second)));
            }
        }

        /// <summary>
        /// Unary counterpart of StaticFloatValueToValue with the same two slot forms.
        /// </summary>
        private sealed class StaticUnaryValue<T>
        {
            public Func<T, T> del;

            internal object InvokeBoxed(object target, object[] a)
            {
                return del((T)a[0]);
            }

            internal unsafe void InvokeToRefSlot(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                // Reads and writes boxed T in ref_, so the operand slot must hold a T or the cast
                // throws.
                ref_[bp + dst] = del((T)ref_[first]);
            }

            internal unsafe void InvokeToNumSlot(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp)
            {
                int first = bp + (int)ir[argBase];
                // Writes sizeof(T) bytes at bp + dst, so a wide T spans several consecutive
                // numeric slots.
                Unsafe.WriteUnaligned<T>(num + (bp + dst) * 4, del(dy<T, T>(num, ref_, slotT, first)));
            }
        }

        /// <summary>
        /// Signature for a routine that builds a boxed object from the raw bytes at src.
        /// </summary>
        internal unsafe delegate object BoxFromPtrDelegate(byte* src);

        /// <summary>
        /// Signature for the reverse direction: copy the contents of boxed into raw memory at dst.
        /// </summary>
        internal unsafe delegate void CopyToPtrDelegate(byte* dst, object boxed);
    }

    /// <summary>
    /// Compares entries by identity. Equals is ReferenceEquals, and GetHashCode uses
    /// RuntimeHelpers.GetHashCode, which ignores any override on Entry, so two distinct Entry
    /// objects with equal contents stay separate keys.
    /// </summary>
    internal sealed class EntryReferenceComparer : IEqualityComparer<HostBinding.Entry>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance can serve every dictionary or set
        /// keyed by Entry.
        /// </summary>
        public static readonly EntryReferenceComparer Instance = new EntryReferenceComparer();

        public bool Equals(HostBinding.Entry x, HostBinding.Entry y) => ReferenceEquals(x, y);

        public int GetHashCode(HostBinding.Entry obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
