using System;
using System.Reflection;
using IlInterpreter.Interpreter;
using UnityEngine;
using Xunit;

namespace QuanoRen.Tests
{
    public class HbAnimal
    {
        public int Legs = 4;
        public string Name { get; set; } = "rex";
        public string Greet(string who) => Name + " greets " + who;
        public static int Sum(int a, int b) => a + b;
    }

    public class HbDog : HbAnimal
    {
        public float Speed { get; set; }
        public HbDog() { }
        public HbDog(string name) { Name = name; }
    }

    public class HbBox<T> { public T Value; }
    public class HbIntBox : HbBox<int> { }

    public static class HbPicks
    {
        public static string P(int i) => "int";
        public static string P(object o) => "obj";
        public static string P(DayOfWeek d, bool b) => d + "/" + b;
        public static string P(string s, char c) => s + c;
    }

    public struct HbSwapped
    {
        public float x, y;
        public HbSwapped(float y, float x) { this.x = x; this.y = y; }
        public static HbSwapped operator +(HbSwapped a, HbSwapped b) => new HbSwapped(a.y + b.y, a.x + b.x);
    }

    public class HostBindingTests
    {
        static readonly object[] None = Array.Empty<object>();

        [Fact]
        public void AllowingRegistersMembersAndBasesOnceAndGenericsByName()
        {
            var hb = new HostBinding().AllowType(typeof(HbDog)).AllowType(typeof(Vector3)).AllowType(typeof(HbIntBox));
            Assert.NotNull(hb.Find("HbDog", "get_Speed", 0));
            Assert.NotNull(hb.Find("HbDog", ".ctor", 1));
            Assert.NotNull(hb.Find("HbAnimal", "Legs", 1));
            Assert.NotNull(hb.Find("HbAnimal", "Greet", 1));
            Assert.NotNull(hb.Find("HbAnimal", "Sum", 2));
            Assert.NotNull(hb.Find("Vector3", "op_Addition", 2));
            Assert.NotNull(hb.Find(typeof(Vector3).GetMethod("Dot")));
            var name = hb.Find("HbAnimal", "get_Name", 0);
            hb.AllowType(typeof(HbAnimal)).AllowType(typeof(HbDog));
            Assert.Same(name, hb.Find("HbAnimal", "get_Name", 0));
            Assert.Equal(typeof(HbBox<int>), hb.FindGenericType("HbBox`1", "Int32"));
            Assert.NotNull(hb.Find("HbBox`1", "Value", 0));
        }

        [Fact]
        public void EntriesCallMembersWithBoxedArguments()
        {
            var hb = new HostBinding().AllowType(typeof(HbDog));
            var dog = (HbDog)hb.Find("HbDog", ".ctor", 1)(null, new object[] { "fido" });
            Assert.Equal("fido greets cat", hb.Find("HbAnimal", "Greet", 1)(dog, new object[] { "cat" }));
            Assert.Equal(5, hb.Find(typeof(HbAnimal).GetMethod("Sum"))(null, new object[] { 2, 3 }));
            hb.Find("HbDog", "set_Speed", 1)(dog, new object[] { 2.5f });
            Assert.Equal(2.5f, hb.Find("HbDog", "get_Speed", 0)(dog, None));
            hb.Find("HbAnimal", "Legs", 1)(dog, new object[] { 3 });
            Assert.Equal(3, hb.Find("HbAnimal", "Legs", 0)(dog, None));
        }

        [Fact]
        public void OverloadsArePickedAndArgumentsCoerced()
        {
            var hb = new HostBinding().AllowType(typeof(HbPicks)).AllowType(typeof(Vector3));
            var p1 = hb.Find("HbPicks", "P", 1);
            var p2 = hb.Find("HbPicks", "P", 2);
            Assert.Equal("int", p1(null, new object[] { 5 }));
            Assert.Equal("obj", p1(null, new object[] { null }));
            Assert.Equal("Monday/True", p2(null, new object[] { 1, 1 }));
            Assert.Equal("A", p2(null, new object[] { null, 65 }));
            var mul = hb.Find("Vector3", "op_Multiply", 2);
            var v = new Vector3(1, 2, 3);
            Assert.Equal(new Vector3(2, 4, 6), mul(null, new object[] { v, 2f }));
            Assert.Equal(new Vector3(2, 4, 6), mul(null, new object[] { 2f, v }));
        }

        static bool Check(string name, params object[] args) =>
            (bool)typeof(HostBinding).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new HostBinding(), args);

        [Fact]
        public void IlChecksAcceptComponentwiseOperatorsAndFieldOrderConstructorsOnly()
        {
            Type v = typeof(Vector3), s = typeof(HbSwapped), f = typeof(float);
            var vf = new[] { v.GetField("x"), v.GetField("y"), v.GetField("z") };
            var sf = new[] { s.GetField("x"), s.GetField("y") };
            Assert.True(Check("VerifyComponentwiseOperator", v.GetMethod("op_Addition"), v, vf, (byte)0x58, null));
            Assert.True(Check("VerifyComponentwiseOperator", v.GetMethod("op_Multiply", new[] { v, f }), v, vf, (byte)0x5A, null));
            Assert.False(Check("VerifyComponentwiseOperator", v.GetMethod("op_Multiply", new[] { f, v }), v, vf, (byte)0x5A, null));
            Assert.False(Check("VerifyComponentwiseOperator", s.GetMethod("op_Addition"), s, sf, (byte)0x58, null));
            Assert.True(Check("VerifyFieldOrderCtor", v.GetConstructor(new[] { f, f, f }), vf));
            Assert.False(Check("VerifyFieldOrderCtor", v.GetConstructor(new[] { f, f }), vf));
            Assert.False(Check("VerifyFieldOrderCtor", s.GetConstructor(new[] { f, f }), sf));
        }

        [Fact]
        public unsafe void SlotPathsReadFrameOperandsAndWriteTheDestination()
        {
            var hb = new HostBinding().AllowType(typeof(Vector3));
            byte* num = stackalloc byte[64];
            var ref_ = new object[16];
            var slotT = new SType[16];
            *(Vector3*)num = new Vector3(1, 2, 3);
            slotT[0] = SType.Vt;
            ref_[3] = new Vector3(4, 5, 6);
            var sum = new Vector3(5, 7, 9);
            // op_Addition: raw a at slot 0, boxed b at slot 3 -> raw result at slot 6.
            hb.SlotsOf(hb.Find("Vector3", "op_Addition", 2)).toNum(null, num, ref_, slotT, new uint[] { 0, 3 }, 0, 6, 0);
            Assert.Equal(sum, *(Vector3*)(num + 24));
            // magnitude: receiver slot at ir[argBase - 3], raw (Vt) or boxed -> float at slot 10.
            var mag = hb.SlotsOf(hb.Find("Vector3", "get_magnitude", 0)).toNum;
            slotT[6] = SType.Vt;
            mag(null, num, ref_, slotT, new uint[] { 6 }, 3, 10, 0);
            Assert.Equal(sum.magnitude, *(float*)(num + 40));
            mag(ref_[3], num, ref_, slotT, new uint[] { 3 }, 3, 11, 0);
            Assert.Equal(new Vector3(4, 5, 6).magnitude, *(float*)(num + 44));
            // Time.deltaTime: a static float getter.
            hb.AllowType(typeof(Time));
            hb.SlotsOf(hb.Find("Time", "get_deltaTime", 0)).toNum(null, num, ref_, slotT, new uint[0], 0, 12, 0);
            Assert.Equal(Time.deltaTime, *(float*)(num + 48));
        }
    }
}
