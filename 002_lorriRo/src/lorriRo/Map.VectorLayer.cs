namespace lorriRo
{
	public partial class Map
	{
		public abstract partial class VectorLayer
		{
			/// <summary>
			/// A layer of the given kind (LayerType), disabled until enabled.
			/// </summary>
			protected VectorLayer(Type layerType)
			{
				LayerType = layerType;
			}
		}
	}
}
