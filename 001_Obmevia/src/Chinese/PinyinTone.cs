/*
 * Ways to render pinyin tones; None is the zero value and so the default.
 */
namespace Obmevia.Chinese
{
	public enum PinyinTone
	{
		None,
		ASCII,
		Unicode,
	}

}
