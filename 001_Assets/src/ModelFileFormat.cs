// The file format of a jig's model: a Draco-compressed .meme from the pipeline (the default), a Wavefront .obj, or
// a binary glTF (.glb).
public enum ModelFileFormat
{
    Draco,
    Obj,
    GLB,
}
