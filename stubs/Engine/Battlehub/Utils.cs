// Stand-in for the runtime editor's Battlehub.Utils.Strong: the field, property or method named by a lambda.
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Battlehub.Utils
{
    public static class Strong
    {
        public static PropertyInfo PropertyInfo<T, U>(Expression<Func<T, U>> expression) => (PropertyInfo)Member(expression.Body);
        public static PropertyInfo PropertyInfo<T, U>(Expression<Func<T, U>> expression, object unused) => PropertyInfo(expression);
        public static MemberInfo MemberInfo<T, U>(Expression<Func<T, U>> expression) => Member(expression.Body);
        public static MethodInfo MethodInfo<T>(Expression<Action<T>> expression) => ((MethodCallExpression)expression.Body).Method;

        static MemberInfo Member(Expression body)
        {
            if (body is UnaryExpression u) body = u.Operand;
            return ((MemberExpression)body).Member;
        }
    }
}
