/*
 * Names of identifier naming styles; PascalCase is the zero value and so the default.
 */
namespace Obmevia.Coding
{
    public enum KnownIdentifierStyle
    {
        /// <summary>
        /// 或称 UpperCamelCase
        /// </summary>
        PascalCase,

        CamelCase,

        SnakeCase,

        UpperSnakeCase,

        KabebCase,
    }
}
