#!/usr/bin/env python3
"""Stand-in for the site's image-classification models: writes two tiny ONNX files by hand.
vision.onnx maps pixels [N,3,224,224] to their per-channel means [N,3]; text.onnx maps 77 token
ids [1,77] to the mean of their rows in a 16x3 table (token 1 = red, 2 = green, 3 = blue)."""
import struct, sys, os

def varint(n):
    out = b""
    while True:
        b = n & 0x7F; n >>= 7
        if n: out += bytes([b | 0x80])
        else: return out + bytes([b])

def field(num, value):
    if isinstance(value, int): return varint(num << 3) + varint(value)
    if isinstance(value, str): value = value.encode()
    return varint(num << 3 | 2) + varint(len(value)) + value

def tensor_type(elem, dims):
    shape = b"".join(field(1, field(2, d) if isinstance(d, str) else field(1, d)) for d in dims)
    return field(1, field(1, elem) + field(2, shape))

def value_info(name, elem, dims): return field(1, name) + field(2, tensor_type(elem, dims))

def node(op, inputs, outputs, attrs=b""):
    return b"".join(field(1, i) for i in inputs) + b"".join(field(2, o) for o in outputs) + field(4, op) + attrs

def ints_attr(name, values, keep=None):
    out = field(5, field(1, name) + b"".join(field(8, v) for v in values) + field(20, 7))
    if keep is not None: out += field(5, field(1, "keepdims") + field(3, keep) + field(20, 2))
    return out

def model(graph):
    return field(1, 7) + field(2, "talreria-stub") + field(7, graph) + field(8, field(1, "") + field(2, 13))

def vision():
    graph = field(1, node("ReduceMean", ["pixel_values"], ["image_embeds"], ints_attr("axes", [2, 3], 0)))
    graph += field(2, "vision") + field(11, value_info("pixel_values", 1, ["batch", 3, 224, 224]))
    return model(graph + field(12, value_info("image_embeds", 1, ["batch", 3])))

def text():
    rows = [[0.0, 0.0, 0.0] for _ in range(16)]
    rows[1][0] = rows[2][1] = rows[3][2] = 1.0
    table = field(1, 16) + field(1, 3) + field(2, 1) + field(8, "table") + field(9, struct.pack("<48f", *sum(rows, [])))
    graph = field(1, node("Gather", ["table", "input_ids"], ["rows"], field(5, field(1, "axis") + field(3, 0) + field(20, 2))))
    graph += field(1, node("ReduceMean", ["rows"], ["text_embeds"], ints_attr("axes", [1], 0)))
    graph += field(2, "text") + field(5, table) + field(11, value_info("input_ids", 7, [1, 77]))
    return model(graph + field(12, value_info("text_embeds", 1, [1, 3])))

if __name__ == "__main__":
    folder = sys.argv[1] if len(sys.argv) > 1 else "."
    os.makedirs(folder, exist_ok=True)
    open(os.path.join(folder, "vision.onnx"), "wb").write(vision())
    open(os.path.join(folder, "text.onnx"), "wb").write(text())
