#!/usr/bin/env python3
"""Stand-in for the geo-check service that TorqueBackend's api/store asks on 127.0.0.1:1317.

GET /check?coord=LAT,LNG answers {"in_area", "route_id", "distance_m"} for the nearest route in
routes.json beside this file: the distance in metres to a polyline's nearest segment, or to a
polygon's nearest edge (0 inside it); in_area when that distance is at most the route's buffer.
Python 3 standard library only."""
import json
import math
import os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

ROUTES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "routes.json")
EARTH_RADIUS_M = 6371000.0


def to_metres(lat, lng, lat0, lng0):
    """East and north offsets in metres of (lat, lng) from (lat0, lng0), flat near that point."""
    return (math.radians(lng - lng0) * EARTH_RADIUS_M * math.cos(math.radians(lat0)),
            math.radians(lat - lat0) * EARTH_RADIUS_M)


def distance_to_segment(a, b):
    """Distance from the origin to the segment a-b."""
    dx, dy = b[0] - a[0], b[1] - a[1]
    length2 = dx * dx + dy * dy
    t = 0.0 if length2 == 0 else max(0.0, min(1.0, -(a[0] * dx + a[1] * dy) / length2))
    return math.hypot(a[0] + t * dx, a[1] + t * dy)


def contains_origin(polygon):
    inside = False
    for (x1, y1), (x2, y2) in zip(polygon, polygon[1:] + polygon[:1]):
        if (y1 > 0) != (y2 > 0) and 0 < x1 - y1 * (x2 - x1) / (y2 - y1):
            inside = not inside
    return inside


def route_distance(lat, lng, route):
    points = [to_metres(p[0], p[1], lat, lng) for p in route["points"]]
    if route["geo_type"] == "polygon":
        if contains_origin(points):
            return 0.0
        edges = zip(points, points[1:] + points[:1])
    else:
        edges = zip(points, points[1:]) if len(points) > 1 else [(points[0], points[0])]
    return min(distance_to_segment(a, b) for a, b in edges)


def check(lat, lng):
    with open(ROUTES) as f:
        routes = json.load(f)
    if not routes:
        return {"in_area": False, "route_id": None, "distance_m": 0}
    distance, route = min(((route_distance(lat, lng, r), r) for r in routes), key=lambda dr: dr[0])
    return {"in_area": distance <= route["buffer"], "route_id": route["route_id"],
            "distance_m": round(distance, 2)}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != "/check":
            return self.answer(404, {"error": "not found"})
        try:
            lat, lng = (float(v) for v in parse_qs(url.query)["coord"][0].split(","))
        except (KeyError, ValueError):
            return self.answer(400, {"error": "coord must be LAT,LNG"})
        self.answer(200, check(lat, lng))

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", 1317), Handler).serve_forever()
