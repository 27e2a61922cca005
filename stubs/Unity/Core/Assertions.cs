// Stand-in for UnityEngine.Assertions: a failed assertion is logged as an assertion, as in a player build.
namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static void IsTrue(bool condition, string message = null)
        {
            if (!condition) Debug.LogAssertion("Assertion failure. Value was False" + (message != null ? "\n" + message : ""));
        }

        public static void IsNotNull(object value, string message = null)
        {
            if (value == null || (value is Object o && o == null)) Debug.LogAssertion("Assertion failure. Value was Null" + (message != null ? "\n" + message : ""));
        }
    }
}
