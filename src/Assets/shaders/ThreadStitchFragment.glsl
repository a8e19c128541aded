// The thread texture tinted by the thread colour.
precision mediump float;

uniform sampler2D threadTexture;

varying vec2 vUV;
varying vec4 vColor;

void main()
{
	vec4 texel = texture2D(threadTexture, vUV);
	gl_FragColor = vec4(texel.rgb * vColor.rgb, texel.a * vColor.a);
}
