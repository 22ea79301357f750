// Stand-in for the VALRELIO runtime platform: finds the types of an assembly through predicates that
// wrap one another.
using System;
using System.Linq;
using System.Reflection;

namespace VALRELIO.Runtime.Common
{
    public static class RuntimeResolver
    {
        /// <summary>Accepts every type; the start of a chain of predicates.</summary>
        public static readonly Func<Type, bool> Predicate = type => true;

        /// <summary>Adds: a concrete, non-generic class with a parameterless constructor.</summary>
        public static Func<Type, bool> CanCreateInstance(Func<Type, bool> predicate)
        {
            return type => predicate(type) && type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters
                && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
        }

        /// <summary>Adds: assignable to baseType.</summary>
        public static Func<Type, bool> IsAssignableTo(Func<Type, bool> predicate, Type baseType)
        {
            return type => predicate(type) && baseType.IsAssignableFrom(type);
        }

        /// <summary>Every type of the assembly, public or not, that the predicate accepts.</summary>
        public static Type[] ResolveRuntimeTypes(Assembly assembly, Func<Type, bool> predicate)
        {
            return assembly.GetTypes().Where(predicate).ToArray();
        }
    }
}
