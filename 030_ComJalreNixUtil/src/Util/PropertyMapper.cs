/*
 * Resolves the PropertyInfo, name or type of a property from a lambda such as x => x.Name by
 * reading the expression tree, without invoking it.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Com.JalreNix.Util.Util
{
	public static class PropertyMapper<T>
	{
		public static PropertyInfo PropertyInfo<U>( Expression<Func<T, U>> expression )
		{
			MemberExpression member = expression.Body as MemberExpression;
			// Only direct access to a property is accepted. A field, a method call, or a boxing
			// conversion (a value-type property under Func<T, object>) gives a different body and
			// ends in ArgumentException.
			if ( member != null && member.Member is PropertyInfo )
			{
				return member.Member as PropertyInfo;
			}
			throw new ArgumentException( "Expression is not a Property", "expression" );
		}

		public static string PropertyName<U>( Expression<Func<T, U>> expression )
		{
			return PropertyInfo( expression ).Name;
		}

		public static Type PropertyType<U>( Expression<Func<T, U>> expression )
		{
			return PropertyInfo( expression ).PropertyType;
		}
	}
}
