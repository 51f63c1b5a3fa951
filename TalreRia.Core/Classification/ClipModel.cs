/*
 * Wraps one ONNX Runtime session for the vision half of the model and one for the text half. Each
 * encode call wraps its input in a tensor, feeds it to the session's first declared input and
 * returns the first output flattened to floats.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace TalreRia.Core.Classification;

public sealed class ClipModel : IDisposable {
    private readonly InferenceSession _vision;
    private readonly InferenceSession _text;

    /// <summary>
    /// Both sessions share these options: half the logical cores for intra-op work, and never fewer
    /// than one thread.
    /// </summary>
    public ClipModel(string visionPath, string textPath) {
        using var opts = new SessionOptions {
            IntraOpNumThreads = Math.Max(1, Environment.ProcessorCount / 2),
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _vision = new InferenceSession(visionPath, opts);
        _text = new InferenceSession(textPath, opts);
    }

    /// <summary>
    /// Expects one planar 3×224×224 array as built by ClipPreprocessor.
    /// </summary>
    public float[] EncodeImage(float[] nchw) {
        var t = new DenseTensor<float>(nchw, [1, 3, ClipPreprocessor.Size, ClipPreprocessor.Size]);
        var inputName = _vision.InputMetadata.Keys.First();
        using var results = _vision.Run([NamedOnnxValue.CreateFromTensor(inputName, t)]);
        return results.First().AsEnumerable<float>().ToArray();
    }

    public float[] EncodeImages(IReadOnlyList<float[]> batch) {
        // An empty batch returns an empty array without running the model, and a single image goes
        // through EncodeImage.
        if (batch.Count == 0) return Array.Empty<float>();
        if (batch.Count == 1) return EncodeImage(batch[0]);
        var flat = new float[batch.Count * 3 * ClipPreprocessor.Size * ClipPreprocessor.Size];
        for (int i = 0; i < batch.Count; i++) {
            // Each image is placed at i times its own length, which matches the [N,3,224,224]
            // shape when every array has 3*224*224 values.
            Array.Copy(batch[i], 0, flat, i * batch[i].Length, batch[i].Length);
        }
        var t = new DenseTensor<float>(flat, [batch.Count, 3, ClipPreprocessor.Size, ClipPreprocessor.Size]);
        var inputName = _vision.InputMetadata.Keys.First();
        using var results = _vision.Run([NamedOnnxValue.CreateFromTensor(inputName, t)]);
        return results.First().AsEnumerable<float>().ToArray();
    }

    public float[] EncodeText(long[] tokens) {
        // The token array must hold exactly 77 ids to fill this [1,77] shape.
        var t = new DenseTensor<long>(tokens, [1, 77]);
        var inputName = _text.InputMetadata.Keys.First();
        using var results = _text.Run([NamedOnnxValue.CreateFromTensor(inputName, t)]);
        return results.First().AsEnumerable<float>().ToArray();
    }

    public void Dispose() {
        _vision.Dispose();
        _text.Dispose();
    }
}
