using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Com.JalreNix.Util.CommonClientCode.Model
{
    public static class PropertySupport
    {
        /// <summary>
        /// Name of the property read by the expression, e.g. () => this.ScriptName gives
        /// "ScriptName". Throws ArgumentException for anything but a property access.
        /// </summary>
        public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));
            Expression body = propertyExpression.Body;
            if (body is UnaryExpression unary && body.NodeType == ExpressionType.Convert)
                body = unary.Operand;
            PropertyInfo property = (body as MemberExpression)?.Member as PropertyInfo;
            if (property == null)
                throw new ArgumentException("The expression is not a property access.", nameof(propertyExpression));
            return property.Name;
        }
    }
}
