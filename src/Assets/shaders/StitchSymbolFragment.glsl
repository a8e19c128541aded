precision mediump float;

uniform sampler2D symbolsTexture;

varying vec2 vUV;
varying vec4 vColor;

void main()
{
	gl_FragColor = vec4(vColor.rgb, vColor.a * texture2D(symbolsTexture, vUV).a);
}
