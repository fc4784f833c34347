/*
 * Four HTTP verbs, numbered 1 to 4; zero, the default, is unnamed.
 */
namespace skill.adept
{
	internal enum EHttpMethod
	{
		GET = 1,
		POST,
		PUT,
		DELETE
	}
}
