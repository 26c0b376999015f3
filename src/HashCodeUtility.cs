namespace VALRELIO.Auth.Permission
{
	/// <summary>
	/// 用于生成HashCode的工具类，请序列化后统一使用此工具生成HashCode，避免仅仅因为null的问题导致处理方式不一致
	/// </summary>
	internal static class HashCodeUtility
	{
		/// <summary>
		/// 获取对象的HashCode
		/// </summary>
		/// <param name="value">对象</param>
		/// <returns>对象HashCode</returns>
		public static int GetHashCode(object value)
		{
			// Null maps to 0 rather than throwing, so null members hash the same way everywhere.
			if (value == null)
			{
				return 0;
			}
			else
			{
				return value.GetHashCode();
			}
		}
	}
}
