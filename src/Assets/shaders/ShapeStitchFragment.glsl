precision mediump float;

uniform sampler2D shapeTexture;
uniform sampler2D hatchTexture;

varying vec2 vShapeUV;
varying vec2 vHatchUV;
varying vec4 vFill;
varying vec4 vStripe;

void main()
{
	vec4 color = mix(vFill, vStripe, step(0.5, texture2D(hatchTexture, vHatchUV).a));
	gl_FragColor = vec4(color.rgb, color.a * texture2D(shapeTexture, vShapeUV).a);
}
