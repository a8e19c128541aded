// Generic tinted textured triangles: positions come in clip space (CSRendererRGBATexturedVertex).
attribute vec2 position;
attribute vec4 color;
attribute vec2 uv;

varying vec4 vColor;
varying vec2 vUV;

void main()
{
	vColor = color;
	vUV = uv;
	gl_Position = vec4(position, 0.0, 1.0);
}
