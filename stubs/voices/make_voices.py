#!/usr/bin/python3
"""Stand-in voice pack: writes, for each voice of VoiceCatalogue.All, a tiny Piper-style VITS model
and its tokens.txt under <voices root>/<directory>/. These are not speech: each token id the
engine feeds in comes out as a short tone of its own pitch, so longer text gives longer audio.
Real Piper voices replace them file for file. Needs Debian's python3-onnx."""
import math
import os
import sys

from onnx import TensorProto, helper, save

SAMPLE_RATE = 22050
SAMPLES_PER_TOKEN = 300
# (directory, espeak voice, language, base pitch in Hz), as VoiceCatalogue.All lists them.
VOICES = [
    ("en_GB-alba-medium", "en-gb-x-rp", "English", 150.0),
    ("nl_NL-ronnie-medium", "nl", "Dutch", 120.0),
    ("nl_NL-pim-medium", "nl", "Dutch", 180.0),
]
# Pad, start and end first, as Piper numbers them; then the symbols espeak gives for English and Dutch.
SYMBOLS = (["_", "^", "$", " "] + list("!'(),-.:;?\"") + list("abcdefghijklmnopqrstuvwxyz")
           + list("æçðøŋœɐɑɒɔəɚɛɜɞɟɡɣɤɥɦɨɪɫɬɯɱɲɳɴɵɹɾʀʁʃʊʋʌʍʎʏʒʔʰʲˈˌːˑθχᵻ\u0303\u0329\u032f"))


def model(base_pitch):
    step = [2 * math.pi * k / SAMPLE_RATE for k in range(SAMPLES_PER_TOKEN)]
    nodes = [
        helper.make_node("Cast", ["input"], ["ids"], to=TensorProto.FLOAT),
        helper.make_node("Unsqueeze", ["ids", "last"], ["column"]),
        helper.make_node("Mul", ["column", "hz_per_id"], ["rise"]),
        helper.make_node("Add", ["rise", "base"], ["pitch"]),
        helper.make_node("Mul", ["pitch", "step"], ["phase"]),
        helper.make_node("Sin", ["phase"], ["tone"]),
        helper.make_node("Mul", ["tone", "gain"], ["quiet"]),
        helper.make_node("Reshape", ["quiet", "shape"], ["output"]),
    ]
    constants = [
        helper.make_tensor("last", TensorProto.INT64, [1], [2]),
        helper.make_tensor("hz_per_id", TensorProto.FLOAT, [], [8.0]),
        helper.make_tensor("base", TensorProto.FLOAT, [], [base_pitch]),
        helper.make_tensor("step", TensorProto.FLOAT, [1, 1, SAMPLES_PER_TOKEN], step),
        helper.make_tensor("gain", TensorProto.FLOAT, [], [0.3]),
        helper.make_tensor("shape", TensorProto.INT64, [3], [1, 1, -1]),
    ]
    graph = helper.make_graph(
        nodes, "stand_in_voice",
        [helper.make_tensor_value_info("input", TensorProto.INT64, [1, "N"]),
         helper.make_tensor_value_info("input_lengths", TensorProto.INT64, [1]),
         helper.make_tensor_value_info("scales", TensorProto.FLOAT, [3])],
        [helper.make_tensor_value_info("output", TensorProto.FLOAT, [1, 1, "T"])],
        constants)
    return helper.make_model(graph, opset_imports=[helper.make_opsetid("", 13)], ir_version=8)


def main(root):
    for directory, voice, language, base_pitch in VOICES:
        folder = os.path.join(root, directory)
        os.makedirs(folder, exist_ok=True)
        onnx_model = model(base_pitch)
        metadata = {"comment": "piper (Gnosis stand-in voice: tones, not speech)", "sample_rate": str(SAMPLE_RATE),
                    "n_speakers": "1", "language": language, "voice": voice}
        helper.set_model_props(onnx_model, metadata)
        save(onnx_model, os.path.join(folder, directory + ".onnx"))
        with open(os.path.join(folder, "tokens.txt"), "w", encoding="utf-8") as tokens:
            tokens.writelines(f"{symbol} {index}\n" for index, symbol in enumerate(SYMBOLS))


if __name__ == "__main__":
    main(sys.argv[1] if len(sys.argv) > 1 else "voices")
