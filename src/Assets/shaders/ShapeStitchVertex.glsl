// Half, quarter and three-quarter stitches and the knot and bead shapes, cut out by the shape
// atlas. As SolidStitchVertex, but vertexUVs is the corner code plus u * 10 + v * 0.1 in the
// shape atlas, and the type codes are 1-10 (stitches), 15 (French knot) and 16 (bead).
attribute vec2 position;
attribute float metaData;
attribute float vertexUVs;
attribute float colorRGB;

uniform float screenWidth;
uniform float screenHeight;
uniform float offsetX;
uniform float offsetY;
uniform float factor;
uniform float areaOffset;
uniform vec4 markerColor;
uniform vec4 canvasColor;
uniform int colorFill;
uniform int showHalf;
uniform int showQuarter;
uniform int showThreeQuarter;
uniform int showFrenchKnots;
uniform int showBeads;
uniform int hatchingDisplay;

varying vec2 vShapeUV;
varying vec2 vHatchUV;
varying vec4 vFill;
varying vec4 vStripe;

void main()
{
	float done = step(100.0, metaData);
	float m = metaData - done * 100.0;
	float type = floor(m + 0.001);
	float alpha = (m - type > 0.05) ? 1.0 : 0.2;
	bool shown = (type >= 1.0 && type <= 2.0 && showHalf == 1) || (type >= 3.0 && type <= 6.0 && showQuarter == 1)
		|| (type >= 7.0 && type <= 10.0 && showThreeQuarter == 1) || (type == 15.0 && showFrenchKnots == 1) || (type == 16.0 && showBeads == 1);

	float r = floor(colorRGB / 1000.0 + 0.0001);
	float g = floor(colorRGB - r * 1000.0 + 0.0001);
	float b = floor((colorRGB - r * 1000.0 - g) * 1000.0 + 0.5);
	vec4 thread = vec4(r / 255.0, g / 255.0, min(b, 255.0) / 255.0, alpha);

	vFill = (colorFill == 1) ? thread : vec4(0.0);
	vStripe = vFill;
	if (done > 0.5 && hatchingDisplay == 1)
		vStripe = vec4((colorFill == 1) ? thread.rgb * 0.5 : thread.rgb, alpha);
	if (done > 0.5 && hatchingDisplay == 2)
	{
		vFill = thread;
		vStripe = thread;
	}
	if (done > 0.5 && hatchingDisplay == 3)
	{
		vFill = vec4(markerColor.rgb, markerColor.a * alpha);
		vStripe = vFill;
	}

	float corner = floor(vertexUVs / 100.0 + 0.001);
	float uv = vertexUVs - corner * 100.0;
	float u = floor(uv + 0.01);
	vShapeUV = vec2(u / 10.0, clamp((uv - u) * 10.0, 0.0, 1.0));
	vHatchUV = vec2(corner >= 3.0 ? 1.0 : 0.0, (corner == 2.0 || corner == 4.0) ? 1.0 : 0.0);

	float x = areaOffset + offsetX + position.x * factor;
	float y = offsetY + position.y * factor;
	gl_Position = shown ? vec4(x * screenWidth * 2.0 - 1.0, 1.0 - y * screenHeight * 2.0, 0.0, 1.0) : vec4(2.0, 2.0, 2.0, 1.0);
}
