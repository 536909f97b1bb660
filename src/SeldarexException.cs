using System;

namespace IxriVan
{
    /// <summary>
    /// Ошибка подписи, сообщение которой показывается пользователю.
    /// </summary>
    class SeldarexException : Exception
    {
        public SeldarexException(string message) : base(message) { }
    }
}
