// Host-side stubs compiled with the lifted game. The lift needs none at present.
