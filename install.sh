#!/usr/bin/env bash
# Installs what a fresh Debian machine lacks to build, run and test Valsaza (run as root).
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-devel libgdiplus xvfb xauth gcc libc6-dev \
    ejabberd openssl ca-certificates ca-certificates-mono
