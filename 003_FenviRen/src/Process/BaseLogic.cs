/*
 * Declares an internal class whose only member is an empty public constructor, with no state or
 * behaviour.
 */
namespace FenviRen.Process {
	internal class BaseLogic {
		public BaseLogic() { }
	}
}
