/*
 * Wraps one constructor in a small emitted dynamic method and a delegate, so CreateInstance builds
 * new objects by calling that delegate rather than using reflection on each call.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace Document_Import
{
    public class ObjectCreateMethod
    {
        private MethodInvoker methodHandler;

        public ObjectCreateMethod(Type type)
        {
            // GetConstructor with no parameter types finds only a public parameterless
            // constructor, and it gives null if there is none.
            CreateMethod(type.GetConstructor(Type.EmptyTypes));
        }

        public ObjectCreateMethod(ConstructorInfo target)
        {
            CreateMethod(target);
        }
        private void CreateMethod(ConstructorInfo target)
        {
            // A null constructor leaves methodHandler unset.
            if (target == null) return;

            DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), Type.EmptyTypes, target.DeclaringType);
            ILGenerator il = dynamicMethod.GetILGenerator();
            il.DeclareLocal(target.DeclaringType);
            il.Emit(OpCodes.Newobj, target);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);

            methodHandler = (MethodInvoker)dynamicMethod.CreateDelegate(typeof(MethodInvoker));
        }

        public object CreateInstance()
        {
            return methodHandler();
        }
        private delegate object MethodInvoker();
    }
}
