using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IlInterpreter.Interpreter
{
    // What a frame slot holds: a boxed value in `ref_` (Ref), or raw 4-byte words in `num`: an int32
    // (I4, also bool/char/small integrals/enums), a float (R4), or a struct laid over consecutive slots (Vt).
    internal enum SType : byte { Ref, I4, R4, Vt }

    // Open-instance delegates on a struct receiver passed by reference, so that the call reads or
    // changes the struct where it lies in frame memory.
    internal delegate R RefRecvFn<T, R>(ref T recv);
    internal delegate R RefRecvFn1F<T, R>(ref T recv, float a0);
    internal delegate R RefRecvFn1I<T, R>(ref T recv, int a0);
    internal delegate void RefRecvAct<T>(ref T recv);
    internal delegate void RefRecvAct1F<T>(ref T recv, float a0);
    internal delegate void RefRecvAct1I<T>(ref T recv, int a0);
    internal delegate void RefRecvAct2F<T>(ref T recv, float a0, float a1);
    internal delegate void RefRecvAct3F<T>(ref T recv, float a0, float a1, float a2);

    /// <summary>
    /// The registry: what allowing a type registers, and the lookups the interpreter calls.
    /// </summary>
    internal sealed partial class HostBinding
    {
        // The boxed call path of a host member: the receiver (ignored by statics and constructors)
        // and the boxed arguments; returns the boxed result or null.
        internal delegate object Entry(object recv, object[] args);

        // The slot path of a typed invoker: operands from the slots `ir[argBase..]` (receiver slot
        // `ir[argBase - 3]`) of the frame at `bp`, result to slot `dst`.
        internal unsafe delegate void SlotInvoker(object recv, byte* num, object[] ref_, SType[] slotT, uint[] ir, int argBase, int dst, int bp);

        // The slot paths of a typed entry: `toNum` leaves a raw result in `num`, `toRef` a boxed one
        // in `ref_` (both are set, to one method, when the invoker has a single form).
        internal sealed class SlotPaths
        {
            public SlotInvoker toNum;
            public SlotInvoker toRef;
        }

        // Size and raw copies of an allowed struct that holds no references.
        internal sealed class StructLayout
        {
            public int size;
            public BoxFromPtrDelegate BoxFromPtr;
            public CopyToPtrDelegate CopyToPtr;
        }

        // The slot paths run in the fast frame, which starts at this slot (bp == FastFrameBase):
        // `slotT[s - FastFrameBase]` tags slot `s`.
        internal const int FastFrameBase = 0;

        private readonly HashSet<Type> _registeredTypes = new HashSet<Type>();
        private readonly Dictionary<(string, string), Type> _genericTypes = new Dictionary<(string, string), Type>();
        private readonly Dictionary<(string, string, int), Entry> _entries = new Dictionary<(string, string, int), Entry>();
        private readonly Dictionary<IntPtr, Entry> _byHandle = new Dictionary<IntPtr, Entry>();
        private readonly Dictionary<Entry, SlotPaths> _slotPaths = new Dictionary<Entry, SlotPaths>(EntryReferenceComparer.Instance);
        private readonly Dictionary<Type, StructLayout> _structLayoutsByType = new Dictionary<Type, StructLayout>();

        private sealed partial class InstanceFloatToFloat<T>
        {
            public Func<T, float, float> del;

            internal object InvokeBoxed(object recv, object[] a)
            {
                return del((T)recv, (float)a[0]);
            }
        }

        private sealed partial class StaticMethodInvoker
        {
            public MethodInfo method;
        }

        // ---- Entry points ----

        // Allows `type` with its base types. A struct without references first gets its layout and,
        // lacking one, a parameterless constructor that zero-fills (`new T()`).
        internal HostBinding AllowType(Type type)
        {
            if (type.IsValueType && !_registeredTypes.Contains(type)) Generic(nameof(AddStructLayout), type).Invoke(this, null);
            return AllowTypeWithBases(type);
        }

        // The entry of a member by its type's name, its name and arity: ".ctor" for constructors,
        // "get_x"/"set_x" for properties, and for a field "x" with arity 0 (load) or 1 (store).
        internal Entry Find(string typeName, string name, int arity)
        {
            return _entries.TryGetValue((typeName, name, arity), out var e) ? e : null;
        }

        // The entry bound to the target of a `call`, `callvirt` or `newobj`.
        internal Entry Find(MethodBase method)
        {
            return _byHandle.TryGetValue(method.MethodHandle.Value, out var e) ? e : null;
        }

        // The slot paths of an entry, or null when it has only the boxed path.
        internal SlotPaths SlotsOf(Entry entry)
        {
            return _slotPaths.TryGetValue(entry, out var p) ? p : null;
        }

        // An allowed generic instantiation by its name ("List`1") and its first type argument's name.
        internal Type FindGenericType(string name, string firstArgName)
        {
            return _genericTypes.TryGetValue((name, firstArgName), out var t) ? t : null;
        }

        // ---- Registration ----

        private unsafe void AddStructLayout<T>()
        {
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>()) return;
            var layout = new StructLayout { size = Unsafe.SizeOf<T>() };
            layout.BoxFromPtr = src => Unsafe.ReadUnaligned<T>(src);
            layout.CopyToPtr = (dst, boxed) => Unsafe.WriteUnaligned<T>(dst, (T)boxed);
            _structLayoutsByType[typeof(T)] = layout;
            if (typeof(T).GetConstructor(Type.EmptyTypes) != null) return;
            var zero = new StructZeroFill<T> { sz = layout.size };
            Register(typeof(T).Name, ".ctor", 0, Typed((_, _) => default(T), zero.InvokeStack, null), null);
        }

        private void RegisterField(string typeName, FieldInfo field)
        {
            Register(typeName, field.Name, 0, (recv, _) => field.GetValue(recv), null);
            if (field.IsLiteral || field.IsInitOnly) return;
            Type ft = field.FieldType;
            Register(typeName, field.Name, 1, (recv, args) => { field.SetValue(recv, Coerce(args[0], ft)); return null; }, null);
        }

        // Registers an instance member (or property accessor); `ps`, when given, coerces the boxed
        // arguments before `fn` runs. A member of a typed invoker's shape is bound to that invoker.
        private void Allow(string typeName, string name, Entry fn, int arity, ParameterInfo[]? ps, MethodInfo? method)
        {
            Entry e = Coerced(fn, ps);
            if (method != null) e = BindInstance(method, e);
            Register(typeName, name, arity, e, method);
        }

        private void AllowStatic(string typeName, string name, Entry fn, int arity, ParameterInfo[]? ps, MethodInfo? method)
        {
            Entry e = Coerced(fn, ps);
            if (method != null) e = BindStatic(method, e);
            Register(typeName, name, arity, e, method);
        }

        // A constructor overload group (`ps` null) gets one picking entry for all its members; a single
        // struct constructor also gets a slot path, field packing when proven to assign fields in order.
        private void AllowConstructor(string typeName, Entry fn, int arity, ParameterInfo[]? ps, ConstructorInfo ctor)
        {
            if (ctor == null) { Register(typeName, ".ctor", arity, Coerced(fn, ps), null); return; }
            var group = ctor.DeclaringType.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .Where(c => !SkipMethod(c) && c.GetParameters().Length == arity).ToArray();
            if (group.Length > 1)
            {
                var pick = new CtorOverloadPickInvoker { all = group, pss = group.Select(c => c.GetParameters()).ToArray() };
                Entry picked = pick.Invoke;
                foreach (var c in group) _byHandle[c.MethodHandle.Value] = picked;
                Register(typeName, ".ctor", arity, picked, ctor);
                return;
            }
            Entry e = Coerced(new CtorInvoker { ctor = ctor }.Invoke, ps);
            if (_structLayoutsByType.ContainsKey(ctor.DeclaringType))
                e = (Entry)Generic(nameof(BindStructCtor), ctor.DeclaringType).Invoke(this, new object[] { ctor, e });
            Register(typeName, ".ctor", arity, e, ctor);
        }

        // Ordinary (non-accessor, non-operator) methods, grouped by name and arity: an arity with
        // several overloads gets a picking entry by name, and each overload its own entry by handle.
        // Without `acceptVirtual`, methods a subclass can override are left out (entries bind the
        // declared method).
        private void RegisterMethods(MethodInfo[] methods, string typeName, bool acceptVirtual)
        {
            var byName = new Dictionary<string, List<MethodInfo>>();
            foreach (var m in methods)
            {
                if (m.IsSpecialName || SkipMethod(m)) continue;
                if (!acceptVirtual && m.IsVirtual && !m.IsFinal && !m.DeclaringType.IsSealed) continue;
                if (!byName.TryGetValue(m.Name, out var list)) byName[m.Name] = list = new List<MethodInfo>();
                list.Add(m);
            }
            foreach (var (name, group) in byName)
            {
                if (group.Count == 1 && group[0].IsStatic)
                {
                    MethodInfo single = group[0];
                    var ps = single.GetParameters();
                    AllowStatic(typeName, name, new SingleStaticMethodInvoker { m = single }.Invoke, ps.Length, ps, single);
                    continue;
                }
                foreach (var arityGroup in group.GroupBy(m => m.GetParameters().Length))
                {
                    MethodInfo[] all = arityGroup.ToArray();
                    if (all.Length == 1)
                    {
                        MethodInfo m = all[0];
                        var ps = m.GetParameters();
                        if (m.IsStatic) AllowStatic(typeName, name, new StaticMethodInvoker { method = m }.Invoke, ps.Length, ps, m);
                        else Allow(typeName, name, (recv, args) => m.Invoke(recv, args), ps.Length, ps, m);
                        continue;
                    }
                    var pss = all.Select(m => m.GetParameters()).ToArray();
                    if (all[0].IsStatic)
                    {
                        AllowStatic(typeName, name, new OverloadPickInvoker { pss = pss, all = all }.Invoke, arityGroup.Key, null, null);
                    }
                    else
                    {
                        Allow(typeName, name, (recv, args) =>
                        {
                            int b = PickOverloadByArgs(pss, args);
                            if (b < 0) b = 0;
                            CoerceArgs(args, pss[b]);
                            return all[b].Invoke(recv, args);
                        }, arityGroup.Key, null, null);
                    }
                    for (int i = 0; i < all.Length; i++)
                    {
                        MethodInfo m = all[i];
                        _byHandle[m.MethodHandle.Value] = m.IsStatic
                            ? BindStatic(m, Coerced(new StaticMethodInvoker { method = m }.Invoke, pss[i]))
                            : BindInstance(m, Coerced((recv, args) => m.Invoke(recv, args), pss[i]));
                    }
                }
            }
        }

        private void Register(string typeName, string name, int arity, Entry e, MethodBase method)
        {
            _entries[(typeName, name, arity)] = e;
            if (method != null) _byHandle[method.MethodHandle.Value] = e;
        }

        private static Entry Coerced(Entry fn, ParameterInfo[] ps)
        {
            if (ps == null || ps.Length == 0) return fn;
            return (recv, args) => { CoerceArgs(args, ps); return fn(recv, args); };
        }

        private Entry Typed(Entry e, SlotInvoker toNum, SlotInvoker toRef)
        {
            if (toNum != null || toRef != null) _slotPaths[e] = new SlotPaths { toNum = toNum, toRef = toRef };
            return e;
        }

        private MethodInfo Generic(string name, params Type[] typeArgs)
        {
            return typeof(HostBinding).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeArgs);
        }

        private static D Del<D>(MethodInfo m) where D : Delegate
        {
            return (D)m.CreateDelegate(typeof(D));
        }

        // The shape of a signature, e.g. "vf>v" for (T, float) -> T: v = `self`, f = float, i = int,
        // b = bool, o = another reference type, _ = void, ? = anything else.
        private static string Shape(MethodInfo m, Type self)
        {
            char C(Type t) => t == self ? 'v' : t == typeof(float) ? 'f' : t == typeof(int) ? 'i' : t == typeof(bool) ? 'b'
                : t == typeof(void) ? '_' : !t.IsValueType ? 'o' : '?';
            return new string(m.GetParameters().Select(p => C(p.ParameterType)).ToArray()) + ">" + C(m.ReturnType);
        }

        // ---- Typed invokers ----

        private Entry BindInstance(MethodInfo m, Entry fallback)
        {
            Type t = m.DeclaringType;
            if (!t.IsValueType) return (Entry)Generic(nameof(BindClassMember), t).Invoke(this, new object[] { m, fallback });
            if (!_structLayoutsByType.ContainsKey(t)) return fallback;
            return (Entry)Generic(nameof(BindStructMember), t).Invoke(this, new object[] { m, fallback });
        }

        // Class receivers: property accessors bind to the Instance... invokers, methods to the
        // Instance...Call and Recv... invokers.
        private unsafe Entry BindClassMember<T>(MethodInfo m, Entry fallback)
        {
            string accessor = m.IsSpecialName ? m.Name.Substring(0, 4) : "";
            switch (accessor + Shape(m, typeof(T)))
            {
                case "get_>f": { var i = new InstanceFloatGetter<T> { del = Del<Func<T, float>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "get_>b": { var i = new InstanceBoolGetter<T> { del = Del<Func<T, bool>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "get_>i": { var i = new InstanceIntGetter<T> { del = Del<Func<T, int>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "get_>v": { var i = new InstanceSelfGetter<T> { del = Del<Func<T, T>>(m) }; return Typed(i.InvokeBoxed, null, i.InvokeSlots); }
                case "get_>o": { var i = new InstanceObjectGetter<T> { del = Del<Func<T, object>>(m) }; return Typed(i.InvokeBoxed, null, i.InvokeSlots); }
                case "get_f>f": { var i = new InstanceFloatToFloat<T> { del = Del<Func<T, float, float>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "get_i>i":
                case "i>i": { var i = new InstanceIntToInt<T> { del = Del<Func<T, int, int>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "set_f>_": { var i = new InstanceFloatSetter<T> { del = Del<Action<T, float>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, i.InvokeSlots); }
                case "set_i>_": { var i = new InstanceIntSetter<T> { del = Del<Action<T, int>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, i.InvokeSlots); }
                case "set_b>_": { var i = new InstanceBoolSetter<T> { del = Del<Action<T, bool>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, i.InvokeSlots); }
                case "set_v>_": { var i = new InstanceValueSetter<T> { del = Del<Action<T, T>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, i.InvokeSlots); }
                case ">b": { var i = new InstanceBoolCall<T> { del = Del<Func<T, bool>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case ">i": { var i = new InstanceIntCall<T> { del = Del<Func<T, int>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case ">o": { var i = new InstanceObjectCall<T> { del = Del<Func<T, object>>(m) }; return Typed(i.InvokeBoxed, null, i.InvokeSlots); }
                case ">f": { var i = new RecvFloatGetter<T> { del = Del<Func<T, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, null); }
                case ">v": { var i = new RecvUnaryInvoker<T> { del = Del<Func<T, T>>(m) }; return Typed(i.Invoke, null, i.InvokeStack); }
                case ">_": { var i = new RecvAction<T> { del = Del<Action<T>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "f>_": { var i = new RecvFloatAction<T> { del = Del<Action<T, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "i>_": { var i = new RecvIntAction<T> { del = Del<Action<T, int>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "v>_": { var i = new RecvStructAction<T> { del = Del<Action<T, T>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "ff>_": { var i = new RecvFloat2Action<T> { del = Del<Action<T, float, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "fff>_": { var i = new RecvFloat3Action<T> { del = Del<Action<T, float, float, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, i.InvokeStack); }
                case "f>f": { var i = new RecvFloatArgFloatGetter<T> { del = Del<Func<T, float, float>>(m) }; return i.Invoke; }
                default: return fallback;
            }
        }

        // Struct receivers: the slot path works on the struct in place when its slot is Vt and falls
        // back to the boxed entry otherwise (reflection changes a boxed receiver in its box).
        private unsafe Entry BindStructMember<T>(MethodInfo m, Entry fallback)
        {
            var holder = new EntryHolder<T> { entry = fallback };
            switch (Shape(m, typeof(T)))
            {
                case ">f": return Typed(fallback, new VtRecvFloatGetter<T> { del = Del<RefRecvFn<T, float>>(m), holder = holder }.InvokeStack, null);
                case ">b": return Typed(fallback, new VtRecvBoolGetter<T> { del = Del<RefRecvFn<T, bool>>(m), holder = holder }.InvokeStack, null);
                case ">i": return Typed(fallback, new VtRecvIntGetter<T> { del = Del<RefRecvFn<T, int>>(m), holder = holder }.InvokeStack, null);
                case ">v": return Typed(fallback, new VtRecvStructGetter<T> { del = Del<RefRecvFn<T, T>>(m), holder = holder }.InvokeStack, null);
                case "f>f": return Typed(fallback, new VtRecvFloatArgFloatGetter<T> { del = Del<RefRecvFn1F<T, float>>(m), holder = holder }.InvokeStack, null);
                case "i>i": return Typed(fallback, new VtRecvIntArgIntGetter<T> { del = Del<RefRecvFn1I<T, int>>(m), holder = holder }.InvokeStack, null);
                case ">_": { SlotInvoker s = new VtRecvAction<T> { del = Del<RefRecvAct<T>>(m), holder = holder }.InvokeStack; return Typed(fallback, s, s); }
                case "f>_": { SlotInvoker s = new VtRecvFloatAction<T> { del = Del<RefRecvAct1F<T>>(m), holder = holder }.InvokeStack; return Typed(fallback, s, s); }
                case "i>_": { SlotInvoker s = new VtRecvIntAction<T> { del = Del<RefRecvAct1I<T>>(m), holder = holder }.InvokeStack; return Typed(fallback, s, s); }
                case "ff>_": { SlotInvoker s = new VtRecvFloat2Action<T> { del = Del<RefRecvAct2F<T>>(m), holder = holder }.InvokeStack; return Typed(fallback, s, s); }
                case "fff>_": { SlotInvoker s = new VtRecvFloat3Action<T> { del = Del<RefRecvAct3F<T>>(m), holder = holder }.InvokeStack; return Typed(fallback, s, s); }
                default: return fallback;
            }
        }

        private unsafe Entry BindStatic(MethodInfo m, Entry fallback)
        {
            Type t = m.DeclaringType;
            if (m.IsSpecialName && m.Name.StartsWith("get_", StringComparison.Ordinal) && m.GetParameters().Length == 0)
                return (Entry)Generic(nameof(BindStaticGetter), m.ReturnType).Invoke(this, new object[] { m });
            switch (Shape(m, null))
            {
                case "f>f": { var i = new FloatUnaryInvoker<float> { del = Del<Func<float, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, null); }
                case "ff>f": { var i = new FloatBinaryInvoker<float> { del = Del<Func<float, float, float>>(m) }; return Typed(i.Invoke, i.InvokeStack, null); }
                case "i>i": { var i = new IntUnaryInvoker<int> { del = Del<Func<int, int>>(m) }; return Typed(i.Invoke, i.InvokeStack, null); }
                case "ii>i": { var i = new IntBinaryInvoker<int> { del = Del<Func<int, int, int>>(m) }; return Typed(i.Invoke, i.InvokeStack, null); }
            }
            if (!_structLayoutsByType.ContainsKey(t)) return fallback;
            return (Entry)Generic(nameof(BindStructStatic), t).Invoke(this, new object[] { m, fallback });
        }

        private unsafe Entry BindStaticGetter<R>(MethodInfo m)
        {
            var i = new StaticGetterInvoker<R> { del = Del<Func<R>>(m) };
            return Typed(i.Invoke, RuntimeHelpers.IsReferenceOrContainsReferences<R>() ? null : i.InvokeStackRaw, i.InvokeStackBoxed);
        }

        // Statics of a struct T. Those returning T are bound only when they are operators proven
        // component-wise; a two-overload operator dispatches on the first differing argument.
        private unsafe Entry BindStructStatic<T>(MethodInfo m, Entry fallback)
        {
            string shape = Shape(m, typeof(T));
            bool op = m.IsSpecialName && m.Name.StartsWith("op_", StringComparison.Ordinal);
            if (op)
            {
                var overloads = m.DeclaringType.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                    .Where(o => o.Name == m.Name && o.IsSpecialName && !SkipMethod(o)).ToArray();
                if (overloads.Length == 2) return BindOperatorPair<T>(m, overloads[0] == m ? overloads[1] : overloads[0]);
            }
            bool proven = op && IsComponentwise(m, typeof(T));
            switch (shape)
            {
                case "vv>v" when proven: { var i = new BinaryOpInvoker<T> { del = Del<Func<T, T, T>>(m) }; return Typed(i.Invoke, i.InvokeStackRaw, i.InvokeStackBoxed); }
                case "vf>v" when proven: { var i = new ScaleOpInvoker<T> { del = Del<Func<T, float, T>>(m) }; return Typed(i.Invoke, i.InvokeStackRaw, i.InvokeStackBoxed); }
                case "fv>v" when proven: { var i = new StaticFloatValueToValue<T> { del = Del<Func<float, T, T>>(m) }; return Typed(i.InvokeBoxed, i.InvokeToNumSlot, i.InvokeToRefSlot); }
                case "v>v" when proven: { var i = new StaticUnaryValue<T> { del = Del<Func<T, T>>(m) }; return Typed(i.InvokeBoxed, i.InvokeToNumSlot, i.InvokeToRefSlot); }
                case "vv>b": { var i = new StaticBinaryBool<T> { del = Del<Func<T, T, bool>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "vv>i": { var i = new StaticBinaryInt<T> { del = Del<Func<T, T, int>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "vv>f": { var i = new StaticBinaryFloat<T> { del = Del<Func<T, T, float>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                case "v>f": { var i = new StaticUnaryFloat<T> { del = Del<Func<T, float>>(m) }; return Typed(i.InvokeBoxed, i.InvokeSlots, null); }
                default: return fallback;
            }
        }

        private unsafe Entry BindOperatorPair<T>(MethodInfo m0, MethodInfo m1)
        {
            string s0 = Shape(m0, typeof(T)), s1 = Shape(m1, typeof(T));
            bool proven = IsComponentwise(m0, typeof(T)) && IsComponentwise(m1, typeof(T));
            MethodInfo tf = s0 == "vf>v" ? m0 : s1 == "vf>v" ? m1 : null;
            if (proven && tf != null && (s0 == "fv>v" || s1 == "fv>v"))
            {
                var i = new MixedScalarOpInvoker<T> { delTF = Del<Func<T, float, T>>(tf), delFT = Del<Func<float, T, T>>(tf == m0 ? m1 : m0) };
                return Typed(i.Invoke, i.InvokeStackRaw, i.InvokeStackBoxed);
            }
            if (proven && tf != null && (s0 == "vv>v" || s1 == "vv>v"))
            {
                var i = new VectorOrScalarOpInvoker<T> { delTT = Del<Func<T, T, T>>(tf == m0 ? m1 : m0), delTF = Del<Func<T, float, T>>(tf) };
                return Typed(i.Invoke, i.InvokeStackRaw, i.InvokeStackBoxed);
            }
            var p0 = m0.GetParameters();
            var p1 = m1.GetParameters();
            int dispatchIdx = 0;
            for (int i = 0; i < p0.Length; i++)
                if (p0[i].ParameterType != p1[i].ParameterType) { dispatchIdx = i; break; }
            return new DispatchByTypeInvoker { dispatchIdx = dispatchIdx, tDispatch = p0[dispatchIdx].ParameterType, m0 = m0, m1 = m1 }.Invoke;
        }

        private unsafe Entry BindStructCtor<T>(ConstructorInfo ctor, Entry entry)
        {
            FieldInfo[] fields = FieldsInOrder(typeof(T));
            if (fields.All(f => f.FieldType == typeof(float) || f.FieldType == typeof(int)) && VerifyFieldOrderCtor(ctor, fields))
            {
                var pack = new StructFieldPack<T>
                {
                    sz = Unsafe.SizeOf<T>(),
                    kinds = fields.Select(f => f.FieldType == typeof(float) ? 0 : 1).ToArray(),
                    offs = fields.Select(f => (int)Marshal.OffsetOf(typeof(T), f.Name)).ToArray(),
                };
                return Typed(entry, pack.InvokeStack, null);
            }
            var ps = ctor.GetParameters();
            var call = new StructCtorInvoker<T> { paramCount = ps.Length, cps = ps, captured = ctor, owner = this };
            return Typed(entry, call.InvokeStack, null);
        }

        private bool IsComponentwise(MethodInfo m, Type type)
        {
            byte arith;
            switch (m.Name)
            {
                case "op_Addition": arith = 0x58; break;
                case "op_Subtraction": arith = 0x59; break;
                case "op_Multiply": arith = 0x5A; break;
                case "op_Division": arith = 0x5B; break;
                case "op_UnaryNegation": arith = 0x65; break;
                default: return false;
            }
            return VerifyComponentwiseOperator(m, type, FieldsInOrder(type), arith, out _);
        }

        private static FieldInfo[] FieldsInOrder(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();
        }

        // ---- Reading slots and arguments ----

        // A float operand at slot `slot`: raw in `num`, or boxed in `ref_` when tagged Ref.
        private static unsafe float dw<T>(byte* num, object[] ref_, SType[] slotT, int slot)
        {
            return slotT[slot - FastFrameBase] == SType.Ref ? Convert.ToSingle(ref_[slot]) : Unsafe.ReadUnaligned<float>(num + slot * 4);
        }

        // An int32 operand (also bool, char, small integrals, enums) at slot `slot`.
        private static unsafe int dx<T>(byte* num, object[] ref_, SType[] slotT, int slot)
        {
            return slotT[slot - FastFrameBase] == SType.Ref ? Convert.ToInt32(ref_[slot]) : Unsafe.ReadUnaligned<int>(num + slot * 4);
        }

        // A struct operand: raw from `num` when tagged Vt, else unboxed from `ref_`.
        private static unsafe U dy<T, U>(byte* num, object[] ref_, SType[] slotT, int slot)
        {
            return slotT[slot - FastFrameBase] == SType.Vt ? Unsafe.ReadUnaligned<U>(num + slot * 4) : (U)ref_[slot];
        }

        // Converts the boxed arguments in place to the picked parameters' types: an int to an enum,
        // bool, char or small integral (as IL keeps them), and numeric widening.
        private static void CoerceArgs(object[] args, ParameterInfo[] ps)
        {
            for (int i = 0; i < ps.Length && i < args.Length; i++) args[i] = Coerce(args[i], ps[i].ParameterType);
        }

        private static object Coerce(object arg, Type pt)
        {
            if (arg == null || pt.IsInstanceOfType(arg)) return arg;
            if (pt.IsEnum) return Enum.ToObject(pt, arg);
            if (arg is int i)
            {
                if (pt == typeof(bool)) return i != 0;
                if (pt == typeof(char)) return (char)i;
                if (pt == typeof(byte)) return (byte)i;
                if (pt == typeof(sbyte)) return (sbyte)i;
                if (pt == typeof(short)) return (short)i;
                if (pt == typeof(ushort)) return (ushort)i;
                if (pt == typeof(uint)) return (uint)i;
            }
            if (pt.IsPrimitive && arg is IConvertible) return Convert.ChangeType(arg, pt);
            return arg;
        }

        // ---- IL checks ----

        private static bool TryReadIl(MethodBase m, out byte[]? il)
        {
            il = m.GetMethodBody()?.GetILAsByteArray();
            return il != null;
        }

        // Matches `ldarg <argIndex>` in its short (ldarg.0-3), `ldarg.s` or long form, after any
        // `nop`s (a debug build starts a block body with one).
        private static bool ExpectLdarg(byte[] il, ref int pos, int argIndex)
        {
            while (pos < il.Length && il[pos] == 0x00) pos++;
            if (pos < il.Length && argIndex < 4 && il[pos] == 0x02 + argIndex) { pos += 1; return true; }
            if (pos + 2 <= il.Length && il[pos] == 0x0E && il[pos + 1] == argIndex) { pos += 2; return true; }
            if (pos + 4 <= il.Length && il[pos] == 0xFE && il[pos + 1] == 0x09 && BitConverter.ToUInt16(il, pos + 2) == argIndex) { pos += 4; return true; }
            return false;
        }

        // Matches `opcode` (ldfld 0x7B / stfld 0x7D) with a token that resolves to `field`.
        private static bool ExpectFieldToken(byte[] il, ref int pos, byte opcode, MethodBase context, FieldInfo field)
        {
            if (pos + 5 > il.Length || il[pos] != opcode) return false;
            FieldInfo resolved;
            try
            {
                resolved = context.Module.ResolveField(BitConverter.ToInt32(il, pos + 1));
            }
            catch (ArgumentException)
            {
                return false;
            }
            if (resolved == null || resolved.FieldHandle != field.FieldHandle) return false;
            pos += 5;
            return true;
        }

        // ---- What is left out ----

        // Types neither path carries: pointers, by-refs, ref structs, open generics.
        private static bool SkipType(Type t)
        {
            return t.IsPointer || t.IsByRef || t.IsByRefLike || t.ContainsGenericParameters;
        }

        // Non-public accessors, generic methods, and signatures with a skipped type.
        private static bool SkipMethod(MethodBase m)
        {
            return !m.IsPublic || m.ContainsGenericParameters
                || (m is MethodInfo mi && SkipType(mi.ReturnType))
                || m.GetParameters().Any(p => SkipType(p.ParameterType));
        }
    }
}
