precision mediump float;

uniform sampler2D hatchTexture;

varying vec2 vHatchUV;
varying vec4 vFill;
varying vec4 vStripe;

void main()
{
	gl_FragColor = mix(vFill, vStripe, step(0.5, texture2D(hatchTexture, vHatchUV).a));
}
