/*
 * Holds one map mode: its type, menu name, projection and a dictionary of per-layer vector drawing
 * configs. The constructor fills in defaults, an empty layer dictionary and menu visibility on,
 * before it calls the optional visibility adjuster. The SetVectorLayerConfig overloads all forward
 * to one form taking a quick-draw zoom limit and a minimum and maximum draw zoom level.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static lorriRo.Utilities;

namespace lorriRo 
{
	public partial class AviationMap
	{
		public partial class MapMode
		{
			// Keep this private.
			Map.ProjectionType m_projectionType;
			ModeType modeValue;
			string nameValue;
			bool visibleInMenuValue;
			Dictionary<VectorLayerType, LayerConfig> vectorConfigValues;

			public System.Action<MapMode> VisibilityAdjuster;
			public MapMode(ModeType type, string name, Map.ProjectionType projectionType) : this(type, name, projectionType, null) { }
			public MapMode(ModeType type, string name, Map.ProjectionType projectionType, System.Action<MapMode> visibilityAdjuster)
			{
				ModeType = type;
				VectorLayerConfigs = new Dictionary<VectorLayerType, LayerConfig>();
				VisibleInMenu = true;
				ModeName = name;
				VisibilityAdjuster = visibilityAdjuster;
				ProjectionType = projectionType;
				
				// The adjuster runs last, so it sees every property already set and can override
				// VisibleInMenu.
				if (visibilityAdjuster != null)
					visibilityAdjuster(this);
			}

			public Map.ProjectionType ProjectionType { get { return m_projectionType; } private set { m_projectionType = value; } }
			public ModeType ModeType { get { return modeValue; } private set { modeValue = value; } }
			public string ModeName { get { return nameValue; } private set { nameValue = value; } }
			public bool VisibleInMenu {get { return visibleInMenuValue; } set { visibleInMenuValue = value; } }
			public Dictionary<VectorLayerType, LayerConfig> VectorLayerConfigs { get { return vectorConfigValues; } private set { vectorConfigValues = value; } }

			public LayerConfig SetVectorLayerConfig(VectorLayerType type, bool enabledInQuickDrawMode, int minDrawZoomLevel, int maxDrawZoomLevel) {
				// The flag becomes a quick-draw zoom limit: true gives 99 and false gives 0, so
				// (true, 3, 10) becomes (99, 3, 10).
				return SetVectorLayerConfig(type, enabledInQuickDrawMode ? 99 : 0, minDrawZoomLevel, maxDrawZoomLevel);
			}
			public LayerConfig SetVectorLayerConfig(VectorLayerType type, bool enabledInQuickDrawMode) {
				// With no range given, the layer draws across zoom levels 0 to 99.
				return SetVectorLayerConfig(type, enabledInQuickDrawMode, 0, 99);
			}
			public LayerConfig SetVectorLayerConfig(VectorLayerType type, int maxQuickDrawZoomLevel) {
				return SetVectorLayerConfig(type, maxQuickDrawZoomLevel, 0, 99);
			}
		}
	}
}
