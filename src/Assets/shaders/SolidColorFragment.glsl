// The colour worked out per vertex (generic RGBA program and backstitch lines).
precision mediump float;

varying vec4 vColor;

void main()
{
	gl_FragColor = vColor;
}
