/*
 * Checks and registers host types for the interpreter. AllowTypeWithBases walks a type's base
 * chain and hands each newly seen type to AllowTypeImpl, which registers its public declared
 * fields, properties, methods, operators and constructors through Allow, AllowStatic and
 * AllowConstructor. Operator and constructor overloads that share a name and arity are resolved on
 * each call by PickOverloadByArgs. VerifyComponentwiseOperator and VerifyFieldOrderCtor read raw
 * method bodies byte by byte to confirm that a body follows a fixed per-field pattern. State
 * shared across calls lives in _registeredTypes, _genericTypes and _byHandle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace IlInterpreter.Interpreter
{
    internal sealed partial class HostBinding
    {
        /// <summary>
        /// Accepts an operator only if its body has an exact shape. For each field in fieldOrder,
        /// each parameter is loaded in turn, struct parameters are followed by a 0x7B field token
        /// for that field, and the group ends with the arith byte. Then comes a 0x73 byte with a
        /// constructor token, and finally a single 0x2A byte. For example, with fields x, y and two
        /// struct parameters, the body holds x of both arguments then arith, then the same for y.
        /// On success, ctor is set to the resolved constructor.
        /// </summary>
        private bool VerifyComponentwiseOperator(MethodInfo m, Type type,
            FieldInfo[] fieldOrder, byte arith, out ConstructorInfo? ctor)
        {
            ctor = null;
            if (!TryReadIl(m, out byte[]? il)) return false;
            var ps = m.GetParameters();
            // One or two parameters only. Each must be the struct itself or a float or int scalar,
            // and at least one must be the struct.
            if (ps.Length < 1 || ps.Length > 2) return false;
            bool anyStruct = false;
            var isStruct = new bool[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (pt == type)
                {
                    isStruct[i] = true;
                    anyStruct = true;
                }
                else if (pt != typeof(float) && pt != typeof(int)) return false;
            }
            if (!anyStruct) return false;
            int a = 0;
            for (int fi = 0; fi < fieldOrder.Length; fi++)
            {
                for (int pi = 0; pi < ps.Length; pi++)
                {
                    // Scalar parameters contribute only their load, so for (struct, float) each
                    // field group is load 0, field, load 1, arith.
                    if (!ExpectLdarg(il, ref a, pi)) return false;
                    if (isStruct[pi] && !ExpectFieldToken(il, ref a, 0x7B, m, fieldOrder[fi])) return false;
                }
                if (a >= il.Length || il[a++] != arith) return false;
            }
            // Needs five bytes: the 0x73 byte plus a four-byte token read at a + 1.
            if (a + 5 > il.Length || il[a] != 0x73) return false;
            int ctorToken = BitConverter.ToInt32(il, a + 1);
            a += 5;
            ConstructorInfo? resolved;
            try
            {
                // A token that cannot be resolved throws. That case is caught and treated as a
                // failed match rather than propagated.
                resolved = m.Module.ResolveMethod(ctorToken) as ConstructorInfo;
            }
            catch (Exception)
            {
                return false;
            }
            if (resolved == null || resolved.DeclaringType != type) return false;
            // The trailing byte must be the last byte of the body, so any extra instructions
            // reject the operator.
            if (a + 1 != il.Length || il[a] != 0x2A) return false;
            ctor = resolved;
            return true;
        }

        /// <summary>
        /// Accepts a constructor whose parameter count equals the field count and whose body, for
        /// each field i in order, loads argument 0, loads argument i + 1 and stores with a 0x7D
        /// token for fieldOrder[i]. The body must end in exactly one 0x2A byte. Parameter i + 1 is
        /// therefore bound to fieldOrder[i].
        /// </summary>
        private bool VerifyFieldOrderCtor(ConstructorInfo ctor, FieldInfo[] fieldOrder)
        {
            if (ctor.GetParameters().Length != fieldOrder.Length) return false;
            if (!TryReadIl(ctor, out byte[]? il)) return false;
            int p = 0;
            for (int i = 0; i < fieldOrder.Length; i++)
            {
                if (!ExpectLdarg(il, ref p, 0)) return false;
                if (!ExpectLdarg(il, ref p, i + 1)) return false;
                if (!ExpectFieldToken(il, ref p, 0x7D, ctor, fieldOrder[i])) return false;
            }
            return p + 1 == il.Length && il[p] == 0x2A;
        }

        // Walks the base chain up to object / ValueType, skipping generic
        // type definitions and types already registered, records each
        // generic instantiation by its name and first argument's name, and
        // registers the members of every type reached, in one call.
        private HostBinding AllowTypeWithBases(Type type)
        {
            for (Type? t = type;
                 t != null && t != typeof(object) && t != typeof(ValueType);
                 t = t.BaseType)
            {
                // HashSet.Add returns false for a type seen before, so repeated or overlapping
                // calls register each type once.
                if (t.IsGenericTypeDefinition || !_registeredTypes.Add(t)) continue;
                if (t.IsGenericType)
                {
                    Type[] targs = t.GetGenericArguments();
                    var completeKey = (t.Name, targs[0].Name);
                    if (!_genericTypes.ContainsKey(completeKey)) _genericTypes[completeKey] = t;
                }
                AllowTypeImpl(t);
            }
            return this;
        }

        // Registers the declared public fields, properties, methods,
        // operators and constructors of one type. Instance methods are
        // registered without virtual dispatch, static methods with
        // acceptVirtual: true.
        private HostBinding AllowTypeImpl(Type type)
        {
            string tName = type.Name;

            // DeclaredOnly keeps inherited members out; AllowTypeWithBases reaches base types
            // separately.
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            var flagsNoFlatten = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;

            foreach (var field in type.GetFields(flags))
            {
                if (SkipType(field.FieldType)) continue;
                RegisterField(tName, field);
            }

            foreach (var field in type.GetFields(flagsNoFlatten))
            {
                if (SkipType(field.FieldType)) continue;
                RegisterField(tName, field);
            }

            foreach (var prop in type.GetProperties(flags))
            {
                if (SkipType(prop.PropertyType)) continue;

                if (prop.GetMethod != null && !SkipMethod(prop.GetMethod))
                {
                    var getter = prop.GetMethod;
                    var getterParams = getter.GetParameters();
                    // A parameterless getter ignores the argument array. An indexed getter
                    // forwards it with the parameter count as arity.
                    if (getterParams.Length == 0)
                    {
                        Allow(tName, getter.Name, (recv, _) => getter.Invoke(recv, null),
                              0, null, getter);
                    }
                    else
                    {
                        Allow(tName, getter.Name,
                              (recv, args) => getter.Invoke(recv, args),
                              getterParams.Length, getterParams, getter);
                    }
                }
                if (prop.SetMethod != null && !SkipMethod(prop.SetMethod))
                {
                    var setter = prop.SetMethod;
                    var setterParams = setter.GetParameters();
                    Allow(tName, setter.Name,
                          (recv, args) => { setter.Invoke(recv, args); return null; },
                          setterParams.Length, setterParams, setter);
                }
            }

            foreach (var prop in type.GetProperties(flagsNoFlatten))
            {
                if (SkipType(prop.PropertyType)) continue;

                if (prop.GetMethod != null && !SkipMethod(prop.GetMethod))
                {
                    var getter = prop.GetMethod;
                    // Static getters are registered with arity 0 and invoked with no receiver.
                    AllowStatic(tName, getter.Name, (_, _) => getter.Invoke(null, null), 0, null, getter);
                }
                if (prop.SetMethod != null && !SkipMethod(prop.SetMethod))
                {
                    var setter = prop.SetMethod;
                    AllowStatic(tName, setter.Name, (_, args) => { setter.Invoke(null, args); return null; },
                                1, setter.GetParameters(), setter);
                }
            }

            RegisterMethods(type.GetMethods(flags), tName, acceptVirtual: false);
            RegisterMethods(type.GetMethods(flagsNoFlatten), tName, acceptVirtual: true);

            // Operators (op_-prefixed special-name static methods) are
            // grouped by name and registered here by hand.
            var opsByName = new Dictionary<string, List<MethodInfo>>();
            foreach (var mi in type.GetMethods(flagsNoFlatten))
            {
                if (!mi.IsSpecialName || !mi.Name.StartsWith("op_", StringComparison.Ordinal)) continue;
                if (SkipMethod(mi)) continue;
                if (!opsByName.TryGetValue(mi.Name, out var list))
                    opsByName[mi.Name] = list = new List<MethodInfo>();
                list.Add(mi);
            }
            foreach (var (declName, methods) in opsByName)
            {
                // A single overload is registered directly with its parameter count and
                // parameters.
                if (methods.Count == 1)
                {
                    MethodInfo method = methods[0];
                    var methodParams = method.GetParameters();
                    AllowStatic(tName, declName, (_, args) => method.Invoke(null, args),
                                methodParams.Length, methodParams, method);
                    continue;
                }
                if (methods.Count == 2)
                {
                    // Typed dispatch: the overload is picked by the runtime
                    // type of the first argument whose parameter types differ.
                    var m0 = methods[0];
                    var m1 = methods[1];
                    var p0 = m0.GetParameters();
                    var p1 = m1.GetParameters();
                    // If all parameter types match, dispatchIdx stays 0.
                    int dispatchIdx = 0;
                    for (int i = 0; i < p0.Length; i++)
                        if (p0[i].ParameterType != p1[i].ParameterType) { dispatchIdx = i; break; }
                    Type tDispatch = p0[dispatchIdx].ParameterType;
                    // A null argument at dispatchIdx, or any runtime type other than m0's exact
                    // parameter type, selects m1.
                    AllowStatic(tName, declName,
                        (_, args) => (args[dispatchIdx]?.GetType() == tDispatch ? m0 : m1)
                            .Invoke(null, args),
                        p0.Length, null, m0);
                    // Maps m1's handle to the entry made for m0, so a lookup by either method's
                    // handle reaches the same dispatcher.
                    _byHandle[m1.MethodHandle.Value] = _byHandle[m0.MethodHandle.Value];
                    continue;
                }

                // More overloads: split by arity, then pick by arguments.
                var byArity = new Dictionary<int, List<MethodInfo>>();
                foreach (var m in methods)
                {
                    int arity = m.GetParameters().Length;
                    if (!byArity.TryGetValue(arity, out var list2)) byArity[arity] = list2 = new List<MethodInfo>();
                    list2.Add(m);
                }
                foreach (var (arity, group) in byArity)
                {
                    // Within an arity group, one method is bound directly and several are chosen
                    // per call.
                    if (group.Count == 1)
                    {
                        MethodInfo method = group[0];
                        var methodParams = method.GetParameters();
                        AllowStatic(tName, declName, (_, args) => method.Invoke(null, args),
                                    arity, methodParams, method);
                    }
                    else
                    {
                        MethodInfo[] arr = group.ToArray();
                        var parameters = arr.Select(m => m.GetParameters()).ToArray();
                        AllowStatic(tName, declName,
                            (_, args) =>
                            {
                                int idx2 = PickOverloadByArgs(parameters, args);
                                // When no candidate fits, the first overload of the group is used
                                // anyway, after CoerceArgs is applied with its parameters.
                                if (idx2 < 0) idx2 = 0;
                                CoerceArgs(args, parameters[idx2]);
                                return arr[idx2].Invoke(null, args);
                            },
                            arity, null, null);
                    }
                }
            }

            // Only public instance constructors are taken, grouped by parameter count the same way
            // as operators.
            var ctors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
            var ctorsByArity = new Dictionary<int, List<ConstructorInfo>>();
            foreach (var ctor in ctors)
            {
                if (SkipMethod(ctor)) continue;
                int arity = ctor.GetParameters().Length;
                if (!ctorsByArity.TryGetValue(arity, out var list)) ctorsByArity[arity] = list = new List<ConstructorInfo>();
                list.Add(ctor);
            }
            foreach (var (arity, group) in ctorsByArity)
            {
                if (group.Count == 1)
                {
                    ConstructorInfo ctor = group[0];
                    var ctorParams = ctor.GetParameters();
                    AllowConstructor(tName, (_, args) => ctor.Invoke(args), arity, ctorParams, ctor);
                }
                else
                {
                    ConstructorInfo[] arr = group.ToArray();
                    var parameters = arr.Select(c => c.GetParameters()).ToArray();
                    AllowConstructor(tName,
                        (_, args) =>
                        {
                            int idx2 = PickOverloadByArgs(parameters, args);
                            if (idx2 < 0) idx2 = 0;
                            CoerceArgs(args, parameters[idx2]);
                            return arr[idx2].Invoke(args);
                        },
                        arity, null, arr[0]);
                }
            }
            return this;
        }

        // Scores each candidate parameter list against the runtime
        // arguments: an exact type match counts 2, an int passed to an
        // enum or a small integral / bool / char parameter or an assignable
        // type counts 1; null only fits reference types. Returns the index
        // of the best fitting candidate, or -1 if none fits.
        private static int PickOverloadByArgs(ParameterInfo[][] candidates, object[] args)
        {
            int best = -1;
            int bestScore = -1;
            for (int c = 0; c < candidates.Length; c++)
            {
                ParameterInfo[] ps = candidates[c];
                int score = 0;
                bool fits = true;
                // Missing arguments count as null, and extra arguments beyond the parameter list
                // are ignored.
                for (int i = 0; i < ps.Length && fits; i++)
                {
                    Type pt = ps[i].ParameterType;
                    object? arg = i < args.Length ? args[i] : null;
                    if (arg == null)
                    {
                        fits = !pt.IsValueType;
                        continue;
                    }
                    Type at = arg.GetType();
                    // Example: arg int 3 against (MyEnum) scores 1 and against (int) scores 2, so
                    // the int overload wins. Against (float), IsAssignableFrom(int) is false, so
                    // that candidate does not fit.
                    if (at == pt) score += 2;
                    else if (arg is int
                             && (pt.IsEnum || pt == typeof(bool) || pt == typeof(char)
                                 || pt == typeof(byte) || pt == typeof(sbyte)
                                 || pt == typeof(short) || pt == typeof(ushort)
                                 || pt == typeof(uint))) score++;
                    else if (pt.IsAssignableFrom(at)) score++;
                    else fits = false;
                }
                // Strict comparison keeps the earliest candidate on ties. An empty candidate array
                // returns -1.
                if (fits && score > bestScore)
                {
                    best = c;
                    bestScore = score;
                }
            }
            return best;
        }
    }
}
