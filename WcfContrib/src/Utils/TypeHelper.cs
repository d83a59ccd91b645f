namespace WcfContrib.Utils
{
	using System;

	internal static class TypeHelper
	{
		public static object CreateDefaultOfType(Type type)
		{
			// unwrap the Array type if there is one
			var temp = type.GetElementType();
			// For array types the element type is used, so an int[] yields 0 rather than null.
			if (temp != null)
			{
				type = temp;
			}
			// I could also use type.IsPrimitive or type.IsValueType 
			// but those 2 solutions doesn't take into account decimal.
			if (type.IsValueType && type != typeof(void))
			{
				return Activator.CreateInstance(type);
			}
			return null;
		}
	}
}
