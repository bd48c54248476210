/*
 * Exception whose message names both the old and the new product.
 */
using System;

namespace Obmevia.Updating
{
    /// 产品不一致异常
    public class ProductDifferentException : Exception
    {
        public ProductDifferentException(string oldProduct, string newProduct) : base("Can't update product " + oldProduct + " to " + newProduct)
        {
        }
    }
}
