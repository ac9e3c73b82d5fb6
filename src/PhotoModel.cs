/*
 * REST model holding PhotoInfo, returned when a photo is uploaded.
 */
namespace SOLBENIX {
	internal class PhotoModel : RestModel<PhotoInfo> {
	}
}
