// The symbol of each stitch, knot and bead from the symbols atlas (textureUV). metaData and
// colorRGB as in SolidStitchVertex (type codes 0-16). The symbol takes the thread colour when
// colour symbols is on, unless it lies on that colour; otherwise black or white, whichever
// stands out from what is under it.
attribute vec2 position;
attribute float metaData;
attribute vec2 textureUV;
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
uniform int showHalf;
uniform int showQuarter;
uniform int showThreeQuarter;
uniform int showFrenchKnots;
uniform int showBeads;
uniform int hatchingDisplay;
uniform int colorSymbols;

varying vec2 vUV;
varying vec4 vColor;

void main()
{
	float done = step(100.0, metaData);
	float m = metaData - done * 100.0;
	float type = floor(m + 0.001);
	float alpha = (m - type > 0.05) ? 1.0 : 0.2;
	bool shown = (type == 0.0 && showFull == 1) || (type >= 1.0 && type <= 2.0 && showHalf == 1) || (type >= 3.0 && type <= 6.0 && showQuarter == 1)
		|| (type >= 7.0 && type <= 10.0 && showThreeQuarter == 1) || (type >= 11.0 && type <= 14.0 && showPetits == 1)
		|| (type == 15.0 && showFrenchKnots == 1) || (type == 16.0 && showBeads == 1);

	float r = floor(colorRGB / 1000.0 + 0.0001);
	float g = floor(colorRGB - r * 1000.0 + 0.0001);
	float b = floor((colorRGB - r * 1000.0 - g) * 1000.0 + 0.5);
	vec3 thread = vec3(r / 255.0, g / 255.0, min(b, 255.0) / 255.0);

	vec3 under = canvasColor.rgb;
	if (colorFill == 1 || (done > 0.5 && hatchingDisplay == 2))
		under = thread;
	if (done > 0.5 && hatchingDisplay == 3)
		under = markerColor.rgb;
	vec3 contrast = (dot(under, vec3(0.3, 0.59, 0.11)) >= 0.5) ? vec3(0.0) : vec3(1.0);
	vColor = vec4((colorSymbols == 1 && under != thread) ? thread : contrast, alpha);
	vUV = textureUV;

	float x = areaOffset + offsetX + position.x * factor;
	float y = offsetY + position.y * factor;
	gl_Position = shown ? vec4(x * screenWidth * 2.0 - 1.0, 1.0 - y * screenHeight * 2.0, 0.0, 1.0) : vec4(2.0, 2.0, 2.0, 1.0);
}
