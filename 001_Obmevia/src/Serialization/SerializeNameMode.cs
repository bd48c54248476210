/*
 * Internal choice of how serialized names are formed; Original is the zero value and so the
 * default.
 */
using Obmevia.Collections;

namespace Obmevia.Serialization
{
	enum SerializeNameMode
	{
		Original,
		Specified,
		CamelCase,
	}
}
