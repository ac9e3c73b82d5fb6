/*
 * REST collection of product models, with collapsed forced to true.
 */
namespace SOLBENIX {
	public class ProductCollection : RestCollection<ProductModel, ProductInfo> {

		protected override bool collapsed { get { return true; } }
	}
}
