// Full and petit stitches as plain squares. Positions are in cells (the pan, zoom and ruler
// offset come as uniforms; screenWidth and screenHeight are reciprocals). metaData is the type
// code (0 full, 11-14 petit) plus 0.1 for a colour in use or 0.02 for a dimmed one, plus 100
// when done; vertexUVs is the corner code (100 top left, 200 bottom left, 400 bottom right,
// 300 top right); colorRGB packs R * 1000 + G + B * 0.001.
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
uniform int showFull;
uniform int showPetits;
uniform int hatchingDisplay;

varying vec2 vHatchUV;
varying vec4 vFill;
varying vec4 vStripe;

void main()
{
	float done = step(100.0, metaData);
	float m = metaData - done * 100.0;
	float type = floor(m + 0.001);
	float alpha = (m - type > 0.05) ? 1.0 : 0.2;
	bool shown = (type == 0.0 && showFull == 1) || (type >= 11.0 && type <= 14.0 && showPetits == 1);

	float r = floor(colorRGB / 1000.0 + 0.0001);
	float g = floor(colorRGB - r * 1000.0 + 0.0001);
	float b = floor((colorRGB - r * 1000.0 - g) * 1000.0 + 0.5);
	vec4 thread = vec4(r / 255.0, g / 255.0, min(b, 255.0) / 255.0, alpha);

	// Not done: the thread colour when colour fill is on, else nothing. Done: stripes
	// (hatching), the thread colour (filling) or the marker colour (marker).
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
	vHatchUV = vec2(corner >= 3.0 ? 1.0 : 0.0, (corner == 2.0 || corner == 4.0) ? 1.0 : 0.0);

	float x = areaOffset + offsetX + position.x * factor;
	float y = offsetY + position.y * factor;
	gl_Position = shown ? vec4(x * screenWidth * 2.0 - 1.0, 1.0 - y * screenHeight * 2.0, 0.0, 1.0) : vec4(2.0, 2.0, 2.0, 1.0);
}
