<?xml version="1.0" encoding="UTF-8"?>
<StyledLayerDescriptor version="1.0.0" xmlns="http://www.opengis.net/sld" xmlns:ogc="http://www.opengis.net/ogc">
 <NamedLayer><Name>lotes</Name><UserStyle><Name>lotes</Name><FeatureTypeStyle>
  <Rule><Name>residencial</Name>
   <ogc:Filter><ogc:PropertyIsEqualTo><ogc:PropertyName>classe</ogc:PropertyName><ogc:Literal>residencial</ogc:Literal></ogc:PropertyIsEqualTo></ogc:Filter>
   <PolygonSymbolizer><Fill><CssParameter name="fill">#f0c080</CssParameter><CssParameter name="fill-opacity">0.6</CssParameter></Fill>
    <Stroke><CssParameter name="stroke">#804000</CssParameter><CssParameter name="stroke-width">2</CssParameter></Stroke></PolygonSymbolizer></Rule>
  <Rule><Name>outros</Name><ElseFilter/>
   <PolygonSymbolizer><Fill><CssParameter name="fill">#c0c0f0</CssParameter></Fill>
    <Stroke><CssParameter name="stroke">#404080</CssParameter></Stroke></PolygonSymbolizer></Rule>
 </FeatureTypeStyle></UserStyle></NamedLayer>
</StyledLayerDescriptor>
