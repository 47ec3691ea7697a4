// Stands in for Nancy's TinyIoC container: instance registration, auto-registration of interfaces, constructor
// injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Nancy.TinyIoc
{
    public enum DuplicateImplementationActions
    {
        /// <summary>An interface with several implementations gets no single one; each stays resolvable by its own type.</summary>
        RegisterMultiple
    }

    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> registrations = new Dictionary<Type, Func<object>>();

        /// <summary>Registers every concrete class the predicate accepts as the implementation of its interfaces.</summary>
        public void AutoRegister(IEnumerable<Assembly> assemblies, DuplicateImplementationActions duplicateAction, Func<Type, bool> registrationPredicate)
        {
            var implementations = assemblies.SelectMany(LoadableTypes)
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && registrationPredicate(t))
                .SelectMany(t => t.GetInterfaces(), (t, i) => new { Interface = i, Type = t })
                .GroupBy(x => x.Interface);
            foreach (var group in implementations.Where(g => g.Count() == 1))
            {
                Type type = group.Single().Type;
                registrations[group.Key] = () => Resolve(type);
            }
        }

        public void Register<RegisterType>(RegisterType instance) where RegisterType : class
        {
            registrations[typeof(RegisterType)] = () => instance;
        }

        /// <summary>A registered type, or a concrete class built with its widest public constructor.</summary>
        public object Resolve(Type type)
        {
            if (registrations.TryGetValue(type, out var factory)) return factory();
            if (type.IsAbstract || type.IsInterface) throw new InvalidOperationException($"Unable to resolve type: {type.FullName}");

            ConstructorInfo constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(p => Resolve(p.ParameterType)).ToArray());
        }

        internal static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
