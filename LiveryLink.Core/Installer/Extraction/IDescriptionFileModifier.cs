/*
 * Declares edits to description files: toggling a bullet prefix by tagging mode, rewriting
 * description bytes, and listing texture parts.
 */
namespace LiveryLink.Core.Installer.Extraction;

public interface IDescriptionFileModifier
{
	string AddOrRemoveBulletPrefix(string fileContents, LiveryManifest manifest, TagLiveries tagLiveries);
	byte[] GetModifiedDescriptionFileBytes(byte[] data, LiveryManifest manifest);
	IEnumerable<string> GetTexturePartsFromDescription(byte[] descriptionBytes);
}
