// Generic textured triangles: positions come in clip space (CSRendererTexturedVertex).
attribute vec2 position;
attribute vec2 uv;

varying vec2 vUV;

void main()
{
	vUV = uv;
	gl_Position = vec4(position, 0.0, 1.0);
}
