// Backstitch pieces. Positions are in cells; colorRGB packs R * 1000 + G + B * 0.001, and -1
// marks a piece drawn in the marker colour (Marker) or the canvas colour (Filling).
attribute vec2 position;
attribute float colorRGB;

uniform float screenWidth;
uniform float screenHeight;
uniform float offsetX;
uniform float offsetY;
uniform float factor;
uniform float areaOffset;
uniform vec4 markerColor;
uniform vec4 canvasColor;
uniform int hatchingDisplay;

varying vec4 vColor;

void main()
{
	if (colorRGB < -0.5)
		vColor = (hatchingDisplay == 3) ? markerColor : canvasColor;
	else
	{
		float r = floor(colorRGB / 1000.0 + 0.0001);
		float g = floor(colorRGB - r * 1000.0 + 0.0001);
		float b = floor((colorRGB - r * 1000.0 - g) * 1000.0 + 0.5);
		vColor = vec4(r / 255.0, g / 255.0, min(b, 255.0) / 255.0, 1.0);
	}

	float x = areaOffset + offsetX + position.x * factor;
	float y = offsetY + position.y * factor;
	gl_Position = vec4(x * screenWidth * 2.0 - 1.0, 1.0 - y * screenHeight * 2.0, 0.0, 1.0);
}
