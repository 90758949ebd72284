using System;
using System.Reflection;
using System.Runtime.Serialization;
using Calculator;
using Xunit;

namespace Program.Tests.Common
{
    /// <summary>
    /// For a class whose constructor begins with the inline licence block: the constructor runs on a fresh object
    /// (its field initializers run, then the block refuses, as it must here), and the test then does the
    /// constructor's own steps after the block.
    /// </summary>
    internal static class PastLicence
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Construct<T>(Type[] parameterTypes, object[] args, Action<T> stepsAfterCheck)
        {
            var instance = (T)FormatterServices.GetUninitializedObject(typeof(T));
            ConstructorInfo constructor = typeof(T).GetConstructor(All, null, parameterTypes, null);
            var refusal = Assert.Throws<TargetInvocationException>(() => constructor.Invoke(instance, args));
            Assert.IsType<LicenseException>(refusal.InnerException);
            stepsAfterCheck(instance);
            return instance;
        }

        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, All).SetValue(target, value);

        public static object Get(object target, string field) => target.GetType().GetField(field, All).GetValue(target);

        /// <summary>Calls a private or internal method (instance, or static when target is a type).</summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            try { return type.GetMethod(method, All).Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }
    }
}
