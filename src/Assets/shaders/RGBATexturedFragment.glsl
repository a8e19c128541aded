// The texture tinted by the vertex colour (ruler labels, crop digits and markers).
precision mediump float;

uniform sampler2D texture;

varying vec4 vColor;
varying vec2 vUV;

void main()
{
	gl_FragColor = texture2D(texture, vUV) * vColor;
}
