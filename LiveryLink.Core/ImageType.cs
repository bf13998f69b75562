/*
 * Names the two image kinds used for liveries: thumbnail and cover.
 */
namespace LiveryLink.Core;

public enum ImageType
{
	Thumb,
	Cover
}
