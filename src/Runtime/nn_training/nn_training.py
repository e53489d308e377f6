#!/usr/bin/env python3
# -*- coding: utf-8 -*-
"""Neural-network training for the ground station's 神经网络训练 page.

The page (MainFormV2.NnTrain) starts this script as

    nn_training.py --dataset-dir DIR [--files "a.csv;b.csv"] --inputs "time,x,..."
        --outputs "y,..." [--consts "name=value,..."] --epochs N --layers L --width1 W1
        --width2 W2 --width3 W3 --lr LR --wd WD
        --patience P --seed S --ensembles E (--kfold 1 | --val-groups G)
        [--time-range MIN:MAX] [--outlier-sigma SIGMA] --model model.json --metrics metrics.json

Each dataset is a CSV written by the collection page or the CSV import (header "time,...",
UTF-8 with BOM) with a metadata .json beside it. Every dataset is one group; groups that lack a
column or have too little data are skipped with a "[警告]" line. A const_NAME column that a dataset
lacks is filled from its metadata's constant_columns, else from --consts (the constants added on
the training page).

Two modes, chosen from the columns:
  direct       no input is also an output: the network maps (time, inputs) to the outputs of
               the same row.
  incremental  some inputs are also outputs (the previous state): the network maps the inputs of
               one row plus the step length "dt" to the change of every output up to the next row.
               time is not an input; integrator_step is the median step of the training pairs.

Progress goes to stdout as "epoch=N loss=... val_loss=..." (the page reads the number after
"epoch=" against --epochs; with several training runs N counts over all of them). model.json is
written in the format documented in NnModel.cs, also during training, so an interrupted run
leaves the best weights so far. Exit code 0 on success, 1 when training is impossible.
"""
import argparse
import csv
import json
import math
import os
import sys
import time

import numpy as np

MIN_ROWS = 5      # fewer rows than this in a dataset: skipped
MIN_PAIRS = 5     # fewer valid neighbouring pairs than this (incremental): skipped
BATCH = 512
CHECKPOINT_SECONDS = 10.0


class Refusal(Exception):
    """Training cannot go on; the message is printed and the script exits with 1."""


def say(text):
    print(text, flush=True)


def parse_args(argv):
    p = argparse.ArgumentParser(description="Train the ground station's feed-forward network.")
    p.add_argument("--dataset-dir", default="")
    p.add_argument("--files", default="", help="CSV files separated by ';' (default: all CSVs of --dataset-dir)")
    p.add_argument("--inputs", required=True, help="input columns separated by ','")
    p.add_argument("--outputs", required=True, help="output columns separated by ','")
    p.add_argument("--consts", default="", help="NAME=VALUE pairs separated by ',': column const_NAME of every dataset")
    p.add_argument("--epochs", type=int, default=3000)
    p.add_argument("--layers", type=int, default=3, help="hidden layers")
    p.add_argument("--width1", type=int, default=0, help="width of hidden layer 1 (0 = automatic)")
    p.add_argument("--width2", type=int, default=0, help="width of hidden layer 2 (0 = automatic)")
    p.add_argument("--width3", type=int, default=0, help="width of hidden layer 3 and further (0 = automatic)")
    p.add_argument("--lr", type=float, default=0.001)
    p.add_argument("--wd", type=float, default=0.0001)
    p.add_argument("--patience", type=int, default=300)
    p.add_argument("--seed", type=int, default=42)
    p.add_argument("--ensembles", type=int, default=1)
    p.add_argument("--kfold", type=int, default=0, help="1: leave-one-group-out cross-validation")
    p.add_argument("--val-groups", type=int, default=1)
    p.add_argument("--time-range", default="", help="MIN:MAX in seconds; MAX <= 0 means no upper bound")
    p.add_argument("--outlier-sigma", type=float, default=0.0)
    p.add_argument("--model", required=True)
    p.add_argument("--metrics", default="")
    return p.parse_args(argv)


def split_list(text, sep):
    return [x.strip() for x in (text or "").split(sep) if x.strip()]


# ---------------------------------------------------------------- datasets

def find_column(header, name):
    """Index of the column, exact match first, then ignoring case (the page merges by case)."""
    if name in header:
        return header.index(name)
    lower = name.lower()
    for i, h in enumerate(header):
        if h.lower() == lower:
            return i
    return -1


def to_float(text):
    try:
        return float(text)
    except ValueError:
        return math.nan


def read_dataset(path):
    """(name, header, values, constants) of one CSV and its metadata .json."""
    with open(path, encoding="utf-8-sig", newline="") as f:
        rows = [r for r in csv.reader(f) if r]
    if not rows:
        return os.path.splitext(os.path.basename(path))[0], [], np.zeros((0, 0)), {}
    header = [h.strip() for h in rows[0]]
    values = np.full((len(rows) - 1, len(header)), math.nan)
    for i, row in enumerate(rows[1:]):
        for j, cell in enumerate(row[:len(header)]):
            values[i, j] = to_float(cell.strip())
    name = os.path.splitext(os.path.basename(path))[0]
    constants = {}
    meta_path = os.path.splitext(path)[0] + ".json"
    if os.path.exists(meta_path):
        try:
            with open(meta_path, encoding="utf-8-sig") as f:
                meta = json.load(f)
            name = str(meta.get("name") or name)
            for c in meta.get("constant_columns") or []:
                constants[str(c.get("column"))] = float(c.get("value"))
        except (ValueError, TypeError, AttributeError, OSError):
            pass
    return name, header, values, constants


def load_groups(files, inputs, outputs, extra, incremental, time_range, sigma):
    """One (name, X, Y, dt) per usable dataset; dt is None in direct mode. extra holds the
    --consts values by column name."""
    features = [c for c in inputs if c != "time"]
    needed = list(dict.fromkeys(features + outputs))
    groups, skipped = [], []
    for path in files:
        if not os.path.exists(path):
            say("[警告] 数据集文件不存在：%s，已自动跳过" % path)
            skipped.append(os.path.splitext(os.path.basename(path))[0])
            continue
        name, header, values, constants = read_dataset(path)
        for c, v in extra.items():
            constants.setdefault(c, v)
        t_index = find_column(header, "time")
        columns, missing = {}, []
        for c in needed:
            k = find_column(header, c)
            if k >= 0:
                columns[c] = values[:, k]
            elif c in constants:
                # A constant listed in the metadata but not written as a column.
                columns[c] = np.full(len(values), constants[c])
            else:
                missing.append(c)
        if t_index < 0:
            missing.insert(0, "time")
        if missing:
            say("[警告] 数据集 %s 缺少列：%s，已自动跳过" % (name, ", ".join(missing)))
            skipped.append(name)
            continue
        t = values[:, t_index]
        if len(t) < MIN_ROWS:
            say("[警告] 数据集 %s 数据行过少（%d 行，至少 %d 行），已自动跳过" % (name, len(t), MIN_ROWS))
            skipped.append(name)
            continue
        keep = np.isfinite(t)
        if time_range is not None:
            lo, hi = time_range
            keep &= t >= lo
            if hi > 0:
                keep &= t <= hi
        if keep.sum() < MIN_ROWS:
            say("[警告] 数据集 %s 时间筛选后数据不足（%d 行），已自动跳过" % (name, int(keep.sum())))
            skipped.append(name)
            continue
        t = t[keep]
        data = {c: v[keep] for c, v in columns.items()}
        # Outlier rows: any used column further than sigma standard deviations from its mean.
        outlier = np.zeros(len(t), dtype=bool)
        if sigma > 0:
            for c in needed:
                v = data[c]
                finite = np.isfinite(v)
                if finite.sum() < 2:
                    continue
                mu, sd = v[finite].mean(), v[finite].std()
                if sd > 0:
                    outlier |= finite & (np.abs(v - mu) > sigma * sd)
            if outlier.any():
                say("数据集 %s：按 %.3g σ 剔除异常行 %d 行" % (name, sigma, int(outlier.sum())))
        if incremental:
            step = np.diff(t)
            positive = step[step > 0]
            typical = np.median(positive) if len(positive) else 0.0
            # A pair is valid when both rows are finite and kept and the step is not a gap
            # (longer than three typical steps).
            ok = (step > 0) & (step <= 3 * typical) & ~outlier[:-1] & ~outlier[1:]
            for c in needed:
                ok &= np.isfinite(data[c][:-1]) & np.isfinite(data[c][1:])
            if ok.sum() < MIN_PAIRS:
                say("[警告] 数据集 %s 有效相邻时刻对不足（%d 对，至少 %d 对），已自动跳过" % (name, int(ok.sum()), MIN_PAIRS))
                skipped.append(name)
                continue
            X = np.column_stack([data[c][:-1][ok] for c in features] + [step[ok]])
            Y = np.column_stack([(data[c][1:] - data[c][:-1])[ok] for c in outputs])
            groups.append((name, X, Y, step[ok]))
            say("数据集 %s：%d 个有效相邻时刻对，典型步长 %.4g s" % (name, len(X), typical))
        else:
            ok = ~outlier
            for c in needed:
                ok &= np.isfinite(data[c])
            if ok.sum() < MIN_ROWS:
                say("[警告] 数据集 %s 数据行过少（有效 %d 行，至少 %d 行），已自动跳过" % (name, int(ok.sum()), MIN_ROWS))
                skipped.append(name)
                continue
            X = np.column_stack([t[ok]] + [data[c][ok] for c in features])
            Y = np.column_stack([data[c][ok] for c in outputs])
            groups.append((name, X, Y, None))
            say("数据集 %s：%d 行" % (name, len(X)))
    return groups, skipped


# ---------------------------------------------------------------- network

def hidden_sizes(args, n_in, n_out):
    auto = int(min(128, max(16, 4 * (n_in + n_out))))
    sizes = []
    for i in range(max(1, args.layers)):
        width = args.width1 if i == 0 else args.width2 if i == 1 else args.width3
        sizes.append(width if width > 0 else auto)
    return sizes


def init_net(sizes, rng):
    layers = []
    for n_in, n_out in zip(sizes[:-1], sizes[1:]):
        limit = math.sqrt(6.0 / (n_in + n_out))
        layers.append([rng.uniform(-limit, limit, (n_out, n_in)), np.zeros(n_out)])
    return layers


def forward(layers, x):
    """Output of the net and the activations of every layer (tanh, last layer linear)."""
    acts = [x]
    a = x
    for i, (w, b) in enumerate(layers):
        z = a @ w.T + b
        a = z if i == len(layers) - 1 else np.tanh(z)
        acts.append(a)
    return a, acts


def gradients(layers, acts, error):
    """Gradients of the mean squared error; error = (prediction - target) * 2 / size."""
    grads = [None] * len(layers)
    delta = error
    for i in range(len(layers) - 1, -1, -1):
        w, _ = layers[i]
        grads[i] = (delta.T @ acts[i], delta.sum(axis=0))
        if i > 0:
            delta = (delta @ w) * (1.0 - acts[i] ** 2)
    return grads


def mse(layers, x, y):
    return float(np.mean((forward(layers, x)[0] - y) ** 2))


def copy_net(layers):
    return [[w.copy(), b.copy()] for w, b in layers]


def train_run(x, y, xv, yv, sizes, args, seed, epochs, progress, checkpoint):
    """Adam with decoupled weight decay on mini-batches. With validation data the best epoch is
    kept and training stops after --patience epochs without improvement; without it the last
    epoch is kept. Returns (layers, best_epoch)."""
    rng = np.random.default_rng(seed)
    layers = init_net(sizes, rng)
    m = [[np.zeros_like(w), np.zeros_like(b)] for w, b in layers]
    v = [[np.zeros_like(w), np.zeros_like(b)] for w, b in layers]
    beta1, beta2, eps, step = 0.9, 0.999, 1e-8, 0
    has_val = xv is not None and len(xv) > 0
    best, best_loss, best_epoch, wait = copy_net(layers), math.inf, 0, 0
    report_every = max(1, epochs // 100)
    # The first checkpoint comes after epoch 1, so even a run interrupted at once leaves a model.
    last_save = 0.0
    n = len(x)
    for epoch in range(1, epochs + 1):
        order = rng.permutation(n)
        total = 0.0
        for start in range(0, n, BATCH):
            idx = order[start:start + BATCH]
            pred, acts = forward(layers, x[idx])
            diff = pred - y[idx]
            total += float(np.sum(diff ** 2))
            grads = gradients(layers, acts, diff * (2.0 / diff.size))
            step += 1
            for k, (gw, gb) in enumerate(grads):
                for j, g in enumerate((gw, gb)):
                    m[k][j] = beta1 * m[k][j] + (1 - beta1) * g
                    v[k][j] = beta2 * v[k][j] + (1 - beta2) * g * g
                    mh = m[k][j] / (1 - beta1 ** step)
                    vh = v[k][j] / (1 - beta2 ** step)
                    if j == 0 and args.wd > 0:
                        layers[k][0] -= args.lr * args.wd * layers[k][0]
                    layers[k][j] -= args.lr * mh / (np.sqrt(vh) + eps)
        loss = total / y.size
        if not math.isfinite(loss):
            raise Refusal("训练失败：损失发散（出现非数），请减小学习率后重试。")
        if has_val:
            val = mse(layers, xv, yv)
            if val < best_loss:
                best, best_loss, best_epoch, wait = copy_net(layers), val, epoch, 0
            else:
                wait += 1
        else:
            val = None
            best, best_epoch = layers, epoch
        stop = has_val and wait >= args.patience
        if epoch == 1 or epoch % report_every == 0 or epoch == epochs or stop:
            progress(epoch, loss, val)
        if time.time() - last_save >= CHECKPOINT_SECONDS:
            checkpoint(best)
            last_save = time.time()
        if stop:
            say("早停：验证损失 %d 轮未下降，采用第 %d 轮的权重（验证损失 %.6g）" % (args.patience, best_epoch, best_loss))
            break
    return copy_net(best), best_epoch


def predict(members, x):
    return np.mean([forward(layers, x)[0] for layers in members], axis=0)


# ---------------------------------------------------------------- results

def scores(y_true, y_pred, outputs):
    """RMSE and R² per output in output units; the totals are the RMSE over every value and the
    mean of the outputs' R²."""
    rmse, r2 = {}, {}
    for j, c in enumerate(outputs):
        err = y_pred[:, j] - y_true[:, j]
        sse = float(np.sum(err ** 2))
        sst = float(np.sum((y_true[:, j] - y_true[:, j].mean()) ** 2))
        rmse[c] = math.sqrt(sse / len(err))
        if sst > 1e-12:
            r2[c] = 1.0 - sse / sst
        else:
            # A constant output: R² is 1 when it is met, 0 otherwise.
            r2[c] = 1.0 if rmse[c] <= 1e-6 * (1.0 + abs(float(y_true[0, j]))) else 0.0
    total_rmse = math.sqrt(float(np.mean((y_pred - y_true) ** 2)))
    return rmse, r2, total_rmse, float(np.mean(list(r2.values())))


def clean(value):
    """JSON-safe number (JavaScriptSerializer rejects NaN and infinity)."""
    value = float(value)
    return value if math.isfinite(value) else 0.0


def write_json(path, data):
    folder = os.path.dirname(os.path.abspath(path))
    os.makedirs(folder, exist_ok=True)
    temporary = path + ".tmp"
    with open(temporary, "w", encoding="utf-8") as f:
        json.dump(data, f, ensure_ascii=False)
    # Replacing keeps a complete model.json on disk even when the run is killed.
    os.replace(temporary, path)


class ModelWriter:
    def __init__(self, args, mode, inputs, outputs, states, norm, step):
        self.args, self.mode, self.inputs, self.outputs = args, mode, inputs, outputs
        self.states, self.norm, self.step = states, norm, step

    def write(self, members, rmse_total, r2_total, val_groups):
        x_mean, x_std, y_mean, y_std = self.norm
        model = {
            "format": "nn_model_v1",
            "mode": self.mode,
            "input_columns": self.inputs,
            "output_columns": self.outputs,
            "state_columns": self.states,
            "dt_column": "dt" if self.mode == "incremental" else "",
            "integrator_step": clean(self.step),
            "input_mean": [clean(v) for v in x_mean],
            "input_std": [clean(v) for v in x_std],
            "output_mean": [clean(v) for v in y_mean],
            "output_std": [clean(v) for v in y_std],
            "activation": "tanh",
            "networks": [{"layers": [{"weights": w.tolist(), "biases": b.tolist()} for w, b in layers]}
                         for layers in members],
            "val_rmse_total": clean(rmse_total),
            "val_r2_total": clean(r2_total),
            "val_groups": list(val_groups),
        }
        write_json(self.args.model, model)


def normalisation(x, y):
    x_mean, x_std = x.mean(axis=0), x.std(axis=0)
    y_mean, y_std = y.mean(axis=0), y.std(axis=0)
    # A constant column gets std 1, as NnModel expects.
    x_std[x_std < 1e-12] = 1.0
    y_std[y_std < 1e-12] = 1.0
    return x_mean, x_std, y_mean, y_std


# ---------------------------------------------------------------- main

def run(args):
    inputs = split_list(args.inputs, ",")
    outputs = split_list(args.outputs, ",")
    features = [c for c in inputs if c != "time"]
    if not features:
        raise Refusal("训练失败：请至少选择一个输入字段（时间 t 之外的字段）。")
    if not outputs:
        raise Refusal("训练失败：请至少选择一个输出字段。")
    states = [c for c in outputs if c in features]
    incremental = len(states) > 0
    mode = "incremental" if incremental else "direct"

    files = split_list(args.files, ";")
    if not files and args.dataset_dir and os.path.isdir(args.dataset_dir):
        files = sorted(os.path.join(args.dataset_dir, f) for f in os.listdir(args.dataset_dir) if f.lower().endswith(".csv"))
    if not files:
        raise Refusal("训练失败：没有可用的数据集（未选择任何 CSV）。")
    time_range = None
    if args.time_range:
        lo, _, hi = args.time_range.partition(":")
        time_range = (float(lo or 0), float(hi or 0))
    say("模式：%s（%s）" % (mode, "输入中的输出列作为上一时刻状态，学习每步变化量后积分" if incremental else "由时间与输入直接映射输出"))
    say("数据集：%d 个" % len(files))

    extra = {}
    for pair in split_list(args.consts, ","):
        name, _, value = pair.rpartition("=")
        extra["const_" + name.strip()] = float(value)
    groups, skipped = load_groups(files, inputs, outputs, extra, incremental, time_range, max(0.0, args.outlier_sigma))
    if not groups:
        raise Refusal("训练失败：没有可用的数据集（%d 个全部被跳过，见上方[警告]）。" % len(files))

    model_inputs = features + ["dt"] if incremental else ["time"] + features
    step = float(np.median(np.concatenate([g[3] for g in groups]))) if incremental else 0.0
    x_all = np.vstack([g[1] for g in groups])
    y_all = np.vstack([g[2] for g in groups])
    norm = normalisation(x_all, y_all)
    x_mean, x_std, y_mean, y_std = norm

    def scale(g):
        return (g[1] - x_mean) / x_std, (g[2] - y_mean) / y_std

    sizes = [len(model_inputs)] + hidden_sizes(args, len(model_inputs), len(outputs)) + [len(outputs)]
    epochs = max(1, args.epochs)
    ensembles = max(1, args.ensembles)
    seed = args.seed
    writer = ModelWriter(args, mode, model_inputs, outputs, states, norm, step)
    say("网络：%s，tanh，学习率 %g，权重衰减 %g，早停耐心 %d，集成 %d" % ("-".join(map(str, sizes)), args.lr, args.wd, args.patience, ensembles))
    if incremental:
        say("状态列：%s；积分步长 h = %.6g s" % (", ".join(states), step))

    kfold = args.kfold > 0 and len(groups) >= 2
    if args.kfold > 0 and not kfold:
        say("只有 1 组可用数据，K 折交叉验证改为留出本组末尾 20% 验证。")
    total_runs = (len(groups) if kfold else 0) + ensembles
    state = {"run": 0}

    def progress(epoch, loss, val):
        overall = max(1, (state["run"] * epochs + epoch) // total_runs)
        line = "epoch=%d loss=%.6g" % (overall, loss)
        if val is not None:
            line += " val_loss=%.6g" % val
        if total_runs > 1:
            line += " run=%d/%d run_epoch=%d" % (state["run"] + 1, total_runs, epoch)
        say(line)

    def finish_run():
        state["run"] += 1

    if kfold:
        # Leave-one-group-out: every group is validated once by a net trained on the others;
        # the final members are then trained on all groups for the folds' mean best epoch.
        val_groups = [g[0] for g in groups]
        true_parts, pred_parts, best_epochs = [], [], []
        for k, held in enumerate(groups):
            train = [g for g in groups if g is not held]
            x = np.vstack([scale(g)[0] for g in train])
            y = np.vstack([scale(g)[1] for g in train])
            xv, yv = scale(held)
            say("第 %d/%d 折：验证组 %s" % (k + 1, len(groups), held[0]))
            layers, best_epoch = train_run(x, y, xv, yv, sizes, args, seed + k, epochs, progress,
                                           lambda best: writer.write([best], 0.0, 0.0, val_groups))
            finish_run()
            best_epochs.append(best_epoch)
            true_parts.append(held[2])
            pred_parts.append(predict([layers], xv) * y_std + y_mean)
        rmse, r2, rmse_total, r2_total = scores(np.vstack(true_parts), np.vstack(pred_parts), outputs)
        final_epochs = max(1, int(round(float(np.mean(best_epochs)))))
        say("交叉验证完成：RMSE=%.6g R²=%.4f；全部数据训练 %d 轮" % (rmse_total, r2_total, final_epochs))
        x = np.vstack([scale(g)[0] for g in groups])
        y = np.vstack([scale(g)[1] for g in groups])
        members = []
        for e in range(ensembles):
            say("集成成员 %d/%d（全部数据）" % (e + 1, ensembles))
            layers, _ = train_run(x, y, None, None, sizes, args, seed + len(groups) + e, final_epochs, progress,
                                  lambda best: writer.write(members + [best], rmse_total, r2_total, val_groups))
            finish_run()
            members.append(layers)
            writer.write(members, rmse_total, r2_total, val_groups)
        train_count, val_count = len(x), len(x)
    else:
        if len(groups) >= 2:
            n_val = min(max(1, args.val_groups), len(groups) - 1)
            train, held = groups[:-n_val], groups[-n_val:]
            x = np.vstack([scale(g)[0] for g in train])
            y = np.vstack([scale(g)[1] for g in train])
            xv = np.vstack([scale(g)[0] for g in held])
            yv = np.vstack([scale(g)[1] for g in held])
            y_true = np.vstack([g[2] for g in held])
            val_groups = [g[0] for g in held]
            say("训练组：%s；验证组：%s" % ("、".join(g[0] for g in train), "、".join(val_groups)))
        else:
            # A single group: its last 20 % (in time) validates.
            xs, ys = scale(groups[0])
            cut = max(1, min(len(xs) - 1, int(round(len(xs) * 0.8))))
            x, y, xv, yv = xs[:cut], ys[:cut], xs[cut:], ys[cut:]
            y_true = groups[0][2][cut:]
            val_groups = []
            say("只有 1 组数据：前 80% 训练，末尾 20% 验证。")
        members = []
        best_epochs = []

        def current_scores(candidate):
            return scores(y_true, predict(candidate, xv) * y_std + y_mean, outputs)

        def checkpoint(best):
            _, _, rt, r2t = current_scores(members + [best])
            writer.write(members + [best], rt, r2t, val_groups)

        for e in range(ensembles):
            if ensembles > 1:
                say("集成成员 %d/%d" % (e + 1, ensembles))
            layers, best_epoch = train_run(x, y, xv, yv, sizes, args, seed + e, epochs, progress, checkpoint)
            finish_run()
            members.append(layers)
            best_epochs.append(best_epoch)
            rmse, r2, rmse_total, r2_total = current_scores(members)
            writer.write(members, rmse_total, r2_total, val_groups)
        train_count, val_count = len(x), len(xv)

    say("验证 RMSE（总）=%.6g  R²（总）=%.4f" % (rmse_total, r2_total))
    for c in outputs:
        say("  %s：RMSE=%.6g  R²=%.4f" % (c, rmse[c], r2[c]))
    if args.metrics:
        write_json(args.metrics, {
            "mode": mode,
            "val_rmse_total": clean(rmse_total),
            "val_r2_total": clean(r2_total),
            "val_rmse": {c: clean(v) for c, v in rmse.items()},
            "val_r2": {c: clean(v) for c, v in r2.items()},
            "val_groups": val_groups,
            "train_groups": [g[0] for g in groups if kfold or g[0] not in val_groups],
            "skipped_groups": skipped,
            "validation": "kfold" if kfold else ("groups" if val_groups else "tail20"),
            "train_samples": int(train_count),
            "val_samples": int(val_count),
            "best_epochs": [int(b) for b in best_epochs],
            "ensembles": ensembles,
            "layers": sizes,
            "integrator_step": clean(step),
        })
    say("模型已保存：%s" % args.model)


def main(argv=None):
    for stream in (sys.stdout, sys.stderr):
        try:
            # The page reads the output as UTF-8, whatever the Windows code page.
            stream.reconfigure(encoding="utf-8", line_buffering=True)
        except AttributeError:
            pass
    args = parse_args(sys.argv[1:] if argv is None else argv)
    try:
        run(args)
    except Refusal as refusal:
        say(str(refusal))
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main())
