/*
 * Adds string-based ordering to IQueryable. Callers name a property path such as "Customer.Name"
 * instead of writing a lambda. All four public methods funnel into ApplyOrder, which builds an
 * expression tree for the key selector and invokes the matching Queryable method by reflection.
 * Because the result is an expression-based query, a provider can translate it as it would a
 * hand-written OrderBy.
 */
using SOLRITRA.Core.Entities;
using System.Linq;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace SOLRITRA.Core.Extensions
{
    public static class EntityExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "OrderBy");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "OrderByDescending");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IOrderedQueryable<T> ThenBy<T>(this IOrderedQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "ThenBy");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IOrderedQueryable<T> ThenByDescending<T>(this IOrderedQueryable<T> source, string property)
        {
            return ApplyOrder<T>(source, property, "ThenByDescending");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static IOrderedQueryable<T> ApplyOrder<T>(IQueryable<T> source, string property, string methodName)
        {
            // A dotted path is walked one segment at a time. For "Customer.Name" the loop builds
            // x.Customer, then x.Customer.Name, ending with type set to the type of Name. An
            // unknown segment makes GetProperty return null, and building the expression then
            // fails.
            string[] props = property.Split('.');
            Type type = typeof(T);
            ParameterExpression arg = Expression.Parameter(type, "x");
            Expression expr = arg;
            foreach (string prop in props)
            {
                // use reflection (not ComponentModel) to mirror LINQ
                System.Reflection.PropertyInfo pi = type.GetProperty(prop);
                expr = Expression.Property(expr, pi);
                type = pi.PropertyType;
            }
            // The key type is known only at runtime, so the Func<T, TKey> delegate type and the
            // lambda are built dynamically.
            var delegateType = typeof(Func<,>).MakeGenericType(typeof(T), type);
            var lambda = Expression.Lambda(delegateType, expr, arg);

            // The filter picks the Queryable overload with two parameters (source and key
            // selector) rather than the one that takes a comparer. Single throws if the name does
            // not match exactly one such overload.
            var result = typeof(Queryable).GetMethods().Single(
                    method => method.Name == methodName
                            && method.IsGenericMethodDefinition
                            && method.GetGenericArguments().Length == 2
                            && method.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof(T), type)
                    .Invoke(null, new object[] { source, lambda });
            // Queryable's ordering methods return IOrderedQueryable<T>, so the cast holds for all
            // four method names passed in.
            return (IOrderedQueryable<T>)result;
        }
    }
}
