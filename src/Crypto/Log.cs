/*
 * Logging sink whose calls do nothing, except Error with format arguments. That overload formats
 * the message and throws a plain Exception carrying it.
 */
using System;

namespace IxriVan.Crypto
{
	static class Log
	{
        static Log()
        {
        }

		internal static void Info(string message)
		{
		}

		internal static void Info(string format, params object[] args)
		{
		}

		internal static void Warning(string message)
		{
		}

		internal static void Warning(string format, params object[] args)
		{
		}

		internal static void Error(string message)
		{
		}

		internal static void Error(string format, params object[] args)
		{
			throw new Exception(string.Format(format, args));
		}

		internal static void Debug(string message)
		{
		}

		internal static void Debug(string format, params object[] args)
		{
		}
	}
}
