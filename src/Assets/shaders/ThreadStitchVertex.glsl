// Stitches, knots and beads drawn as thread from the thread atlas. Each position coordinate
// packs the cell coordinate * 10 plus the atlas coordinate * 0.1 (CSFactoryUtil.PackThread*);
// metaData and colorRGB as in SolidStitchVertex (type codes 0-16).
attribute vec2 position;
attribute float metaData;
attribute float colorRGB;

uniform float screenWidth;
uniform float screenHeight;
uniform float offsetX;
uniform float offsetY;
uniform float factor;
uniform float areaOffset;
uniform int showFull;
uniform int showPetits;
uniform int showHalf;
uniform int showQuarter;
uniform int showThreeQuarter;
uniform int showFrenchKnots;
uniform int showBeads;

varying vec2 vUV;
varying vec4 vColor;

void main()
{
	float m = mod(metaData, 100.0);
	float type = floor(m + 0.001);
	float alpha = (m - type > 0.05) ? 1.0 : 0.2;
	bool shown = (type == 0.0 && showFull == 1) || (type >= 1.0 && type <= 2.0 && showHalf == 1) || (type >= 3.0 && type <= 6.0 && showQuarter == 1)
		|| (type >= 7.0 && type <= 10.0 && showThreeQuarter == 1) || (type >= 11.0 && type <= 14.0 && showPetits == 1)
		|| (type == 15.0 && showFrenchKnots == 1) || (type == 16.0 && showBeads == 1);

	float r = floor(colorRGB / 1000.0 + 0.0001);
	float g = floor(colorRGB - r * 1000.0 + 0.0001);
	float b = floor((colorRGB - r * 1000.0 - g) * 1000.0 + 0.5);
	vColor = vec4(r / 255.0, g / 255.0, min(b, 255.0) / 255.0, alpha);

	vec2 whole = floor(position + 0.005);
	vUV = clamp((position - whole) * 10.0, 0.0, 1.0);
	vec2 cell = whole / 10.0;

	float x = areaOffset + offsetX + cell.x * factor;
	float y = offsetY + cell.y * factor;
	gl_Position = shown ? vec4(x * screenWidth * 2.0 - 1.0, 1.0 - y * screenHeight * 2.0, 0.0, 1.0) : vec4(2.0, 2.0, 2.0, 1.0);
}
