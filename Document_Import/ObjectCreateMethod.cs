/*
 * Compiles a constructor call into a cached delegate at runtime: either constructor picks a
 * ConstructorInfo, CreateMethod emits IL for it, and CreateInstance then calls that delegate and
 * returns the new object. The Type overload uses only a public parameterless constructor, and if
 * none exists no delegate is built.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Security;

namespace Document_Import
{
    public class ObjectCreateMethod
    {
        private delegate object MethodInvoker();

        private MethodInvoker methodHandler;

        public ObjectCreateMethod(Type type)
        {
            CreateMethod(type.GetConstructor(Type.EmptyTypes));
        }

        public ObjectCreateMethod(ConstructorInfo target)
        {
            CreateMethod(target);
        }

        private void CreateMethod(ConstructorInfo target)
        {
            if (target == null) return;

            // Owning the dynamic method by the declaring type lets its IL reach that type's
            // non-public constructors.
            DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), Type.EmptyTypes, target.DeclaringType);
            ILGenerator il = dynamicMethod.GetILGenerator();

            // IL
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
    }
}
