/*
 * REST model wrapping ProductInfo, with no behavior of its own.
 */
namespace SOLBENIX {
	public class ProductModel : RestModel<ProductInfo> {
	}
}
