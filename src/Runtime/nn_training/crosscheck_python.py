#!/usr/bin/env python3
# -*- coding: utf-8 -*-
"""Cross-check of a trained model: computes model.json's predictions in Python, independently of
the ground station's NnModel.Predict, so the two can be compared value by value.

    crosscheck_python.py --model model.json --csv data.csv [--limit N]
    crosscheck_python.py --model model.json --values=v1,v2,...   (the = form lets v1 be negative)

--csv takes each row's values of the model's input columns (by header name; in incremental mode a
missing dt column is filled with integrator_step, as the inference page does). --values gives one
input vector in input_columns order. The output is CSV on stdout: the input columns, then one
"pred_<output>" column per output, numbers with 17 significant digits.
"""
import argparse
import csv
import json
import math
import sys


def activate(name, v):
    if name == "relu":
        return v if v > 0 else 0.0
    if name == "sigmoid":
        return 1.0 / (1.0 + math.exp(-v))
    if name == "linear":
        return v
    return math.tanh(v)


def predict(model, raw):
    """The forward pass NnModel.cs documents: normalise, run every member, average, map back."""
    x = [(raw[i] - model["input_mean"][i]) / model["input_std"][i] for i in range(len(raw))]
    activation = model.get("activation", "tanh")
    total = [0.0] * len(model["output_mean"])
    for net in model["networks"]:
        a = x
        layers = net["layers"]
        for index, layer in enumerate(layers):
            z = []
            for row, bias in zip(layer["weights"], layer["biases"]):
                s = bias + sum(w * v for w, v in zip(row, a))
                z.append(s if index == len(layers) - 1 else activate(activation, s))
            a = z
        total = [t + v for t, v in zip(total, a)]
    count = len(model["networks"])
    return [total[o] / count * model["output_std"][o] + model["output_mean"][o] for o in range(len(total))]


def rows_from_csv(model, path, limit):
    columns = model["input_columns"]
    with open(path, encoding="utf-8-sig", newline="") as f:
        reader = csv.reader(f)
        header = [h.strip() for h in next(reader)]
        index = []
        for c in columns:
            if c in header:
                index.append(header.index(c))
            elif model.get("mode") == "incremental" and c == model.get("dt_column"):
                index.append(-1)
            else:
                raise SystemExit("CSV 缺少模型输入列：" + c)
        for n, row in enumerate(reader):
            if limit and n >= limit:
                break
            if not row:
                continue
            yield [float(row[k]) if k >= 0 else float(model.get("integrator_step", 0.0)) for k in index]


def main():
    try:
        sys.stdout.reconfigure(encoding="utf-8")
    except AttributeError:
        pass
    p = argparse.ArgumentParser(description="Print model.json predictions computed in Python.")
    p.add_argument("--model", required=True)
    p.add_argument("--csv", default="")
    p.add_argument("--values", default="")
    p.add_argument("--limit", type=int, default=0)
    args = p.parse_args()
    with open(args.model, encoding="utf-8-sig") as f:
        model = json.load(f)
    if args.values:
        inputs = [[float(v) for v in args.values.split(",")]]
    elif args.csv:
        inputs = rows_from_csv(model, args.csv, args.limit)
    else:
        p.error("--csv or --values is required")
    writer = csv.writer(sys.stdout, lineterminator="\n")
    writer.writerow(list(model["input_columns"]) + ["pred_" + c for c in model["output_columns"]])
    for raw in inputs:
        if len(raw) != len(model["input_columns"]):
            raise SystemExit("输入个数应为 %d" % len(model["input_columns"]))
        writer.writerow(["%.17g" % v for v in raw + predict(model, raw)])
    return 0


if __name__ == "__main__":
    sys.exit(main())
